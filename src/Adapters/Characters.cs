/*
 * Works out what kind of character a battle instance id is, by looking it up in the battle world's
 * agent manager and passing what was found to Walking.Classify; when there is no battle world or
 * agent manager it returns Character.Other.
 */
using ActionSpeed.Core;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;

namespace ActionSpeed.Adapters;

/// The battle's characters, read off the game.
internal static class Characters
{
    /// Which kind of character an instance id belongs to.
    public static Character Of(long instanceId)
    {
        if (!BaseSingleton<BattleLogicWorld>.IsInstanceCreated)
        {
            return Character.Other;
        }

        AgentManager? agents = BaseSingleton<BattleLogicWorld>.Instance._AgentManager;
        if (agents is null)
        {
            return Character.Other;
        }

        // The agent lookup is skipped for the player's own character.
        bool isPlayer = instanceId == agents.LeadingRoleId;
        DynamicNpc? npc = isPlayer
            ? null
            : agents.GetAgent(instanceId)?.TryCast<DynamicNpc>();
        return Walking.Classify(
            isPlayer,
            npc is not null,
            npc?.IsRobot == true);
    }
}

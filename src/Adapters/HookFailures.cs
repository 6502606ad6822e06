/*
 * Logs each distinct failure once, keyed by exception type and message, so the same fault with a
 * new message logs again.
 */
using ActionSpeed.Core;

namespace ActionSpeed.Adapters;

// Reports a hook failure once per distinct exception, since it happens every frame and every craft otherwise.
internal sealed class HookFailures(Action<string> log, string what)
{
    private readonly DistinctFailures _seen = new();

    public void Report(Exception ex)
    {
        if (_seen.IsNew($"{ex.GetType().FullName}: {ex.Message}"))
        {
            log($"{what} failed, it keeps the game's duration: {ex}");
        }
    }
}

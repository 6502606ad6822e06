namespace ActionSpeed.Core;

/// <summary>
/// Resolution of the name an action is shown by, through a lookup passed in
/// from outside the core.
/// </summary>
public sealed class ActionNames(Func<string, string> lookUp)
{
    /// <summary>
    /// The name to show for an action, falling back to the key itself
    /// whenever the key is empty or the lookup gives no name other than the
    /// key.
    /// </summary>
    public string Name(string key) =>
        key.Length == 0 || lookUp(key) is not { } translated ||
        string.IsNullOrWhiteSpace(translated) || translated == key ? key : translated;
}

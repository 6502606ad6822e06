/*
 * Stand-in for BepInEx's config file: it loads a plug-in's .cfg file, keeps every stored key that no
 * Bind has claimed as an orphaned entry, hands stored values to the entries bound to them, and saves
 * bound entries (with their descriptions) and orphaned ones back. Values are written and read in the
 * invariant culture.
 */
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration;

public sealed record ConfigDefinition(string Section, string Key);

public abstract class ConfigEntryBase(ConfigFile file, ConfigDefinition definition, string description)
{
    public ConfigFile ConfigFile { get; } = file;

    public ConfigDefinition Definition { get; } = definition;

    public string Description { get; } = description;

    public event EventHandler? SettingChanged;

    public abstract string GetSerializedValue();

    public abstract void SetSerializedValue(string value);

    protected void OnSettingChanged()
    {
        SettingChanged?.Invoke(this, EventArgs.Empty);
        if (ConfigFile.SaveOnConfigSet)
            ConfigFile.Save();
    }
}

public sealed class ConfigEntry<T>(ConfigFile file, ConfigDefinition definition, T defaultValue, string description)
    : ConfigEntryBase(file, definition, description)
{
    private T _value = defaultValue;

    public T Value
    {
        get => _value;
        set
        {
            if (EqualityComparer<T>.Default.Equals(_value, value))
                return;
            _value = value;
            OnSettingChanged();
        }
    }

    public override string GetSerializedValue() => _value switch
    {
        bool flag => flag ? "true" : "false",
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        var other => other?.ToString() ?? "",
    };

    /// <summary>
    /// A stored text that does not parse as T leaves the entry as it is.
    /// </summary>
    public override void SetSerializedValue(string value)
    {
        try
        {
            _value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
        catch (Exception caught) when (caught is FormatException or InvalidCastException or OverflowException)
        {
        }
    }
}

public sealed class ConfigFile
{
    private readonly List<ConfigEntryBase> _entries = [];

    public ConfigFile(string configPath, bool saveOnInit)
    {
        ConfigFilePath = configPath;
        if (File.Exists(configPath))
            Load();
        else if (saveOnInit)
            Save();
    }

    public string ConfigFilePath { get; }

    public bool SaveOnConfigSet { get; set; } = true;

    /// <summary>
    /// Values read from the file that no Bind has claimed yet.
    /// </summary>
    private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = [];

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
    {
        ConfigDefinition definition = new(section, key);
        if (_entries.Find(entry => entry.Definition == definition) is ConfigEntry<T> bound)
            return bound;

        ConfigEntry<T> created = new(this, definition, defaultValue, description);
        if (OrphanedEntries.Remove(definition, out string? stored))
            created.SetSerializedValue(stored);
        _entries.Add(created);
        if (SaveOnConfigSet)
            Save();
        return created;
    }

    /// <summary>
    /// Keeps every key the file holds as an orphaned entry, until a Bind claims it.
    /// </summary>
    private void Load()
    {
        string section = "";
        foreach (string raw in File.ReadAllLines(ConfigFilePath))
        {
            string line = raw.Trim();
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                section = line[1..^1].Trim();
                continue;
            }

            int equals = line.IndexOf('=');
            if (line.StartsWith('#') || equals <= 0)
                continue;

            OrphanedEntries[new ConfigDefinition(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
        }
    }

    /// <summary>
    /// Writes each section in the order it was first bound, its entries with their descriptions
    /// as ## lines, and the orphaned entries after the bound ones.
    /// </summary>
    public void Save()
    {
        var lines = _entries.Select(entry => (entry.Definition, Text: Described(entry)))
            .Concat(OrphanedEntries.Select(pair => (Definition: pair.Key, Text: $"{pair.Key.Key} = {pair.Value}")));
        StringBuilder file = new();
        foreach (var section in lines.GroupBy(line => line.Definition.Section))
        {
            file.Append('[').Append(section.Key).AppendLine("]").AppendLine();
            foreach (var line in section)
                file.AppendLine(line.Text).AppendLine();
        }

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath))!);
        File.WriteAllText(ConfigFilePath, file.ToString());
    }

    private static string Described(ConfigEntryBase entry) =>
        string.Concat(entry.Description.Split('\n').Select(line => $"## {line}{Environment.NewLine}")) +
        $"{entry.Definition.Key} = {entry.GetSerializedValue()}";
}

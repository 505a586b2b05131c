/*
 * Keeps all planning data as one indented JSON file in a data folder beside the program. Load
 * creates that folder and copies an older file from the user's application data once, if no
 * current file exists yet. With no file at all, it seeds sample employees, fields and dropdown
 * values and saves them at once. Both loaded and imported data pass through EnsureSeedFields and
 * EnsureSeedOptions, so fields come out trimmed, deduplicated and numbered from zero, and the
 * options list is never left empty. Backups are written as JSON envelopes whose Type string is
 * checked again on import.
 */
using System.Text.Json;
using PrineRa.ToolShell.Models;

namespace PrineRa.ToolShell.Services;

public sealed class PlanningDataService
{
    private static string LegacyDataPath => Path.Combine(LegacyDataDirectory, "kapplan-data.json");

    public string DataPath => Path.Combine(DataDirectory, "kapplan-data.json");

    public PlanningData Load()
    {
        Directory.CreateDirectory(DataDirectory);
        // Runs before the existence check, so a copied legacy file is read below instead of being
        // replaced by seed data.
        ImportLegacyDataIfNeeded();

        if (!File.Exists(DataPath))
        {
            var data = CreateSeedData();
            // Seed data is written at once, so the next start reads it from disk instead of
            // seeding again.
            Save(data);
            return data;
        }

        var json = File.ReadAllText(DataPath);
        // A file holding the JSON literal null yields an empty PlanningData, which the two calls
        // below then fill with default fields and options.
        var loaded = JsonSerializer.Deserialize<PlanningData>(json, _jsonOptions) ?? new PlanningData();
        EnsureSeedFields(loaded);
        EnsureSeedOptions(loaded);
        return loaded;
    }

    public void Save(PlanningData data)
    {
        Directory.CreateDirectory(DataDirectory);
        var json = JsonSerializer.Serialize(data, _jsonOptions);
        File.WriteAllText(DataPath, json);
    }

    private void ImportLegacyDataIfNeeded()
    {
        // Copies only when there is no current file and a legacy one exists; the legacy file stays
        // in place, and later starts skip this because DataPath now exists.
        if (File.Exists(DataPath) || !File.Exists(LegacyDataPath))
        {
            return;
        }

        File.Copy(LegacyDataPath, DataPath, overwrite: false);
    }

    public void ExportDropdownBackup(PlanningData data, string path)
    {
        // Fields are written in display order, and options are grouped by field key, then ordered
        // by their own order with the value (ignoring case) as tiebreak, so repeated exports of
        // the same data give the same file.
        var backup = new DropdownBackup
        {
            Type = "planning_dropdown_options",
            Version = 2,
            ExportedAt = DateTimeOffset.Now,
            Fields = data.PlanningFields
                .OrderBy(f => f.SortOrder)
                .ThenBy(f => f.Label, StringComparer.CurrentCultureIgnoreCase)
                .ToList(),
            Rows = data.PlanningOptions
                .OrderBy(o => o.FieldKey)
                .ThenBy(o => o.SortOrder)
                .ThenBy(o => o.Value, StringComparer.CurrentCultureIgnoreCase)
                .ToList()
        };

        File.WriteAllText(path, JsonSerializer.Serialize(backup, _jsonOptions));
    }

    public void ExportFullBackup(PlanningData data, string path)
    {
        // The whole PlanningData, including employees, plans and attendance, is nested under Data.
        var backup = new FullBackup("planning_full_backup", 1, DateTimeOffset.Now, data);
        File.WriteAllText(path, JsonSerializer.Serialize(backup, _jsonOptions));
    }

    public PlanningData ImportFullBackup(string path)
    {
        var json = File.ReadAllText(path);
        var backup = JsonSerializer.Deserialize<FullBackup>(json, _jsonOptions);
        if (backup is null || backup.Type != "planning_full_backup")
        {
            throw new InvalidDataException("Die Datei ist kein gültiges Komplett-Backup.");
        }

        // A backup with the right Type but no Data gives an empty data set with default fields and
        // options; the result is a new object, and no current data is touched here.
        var data = backup.Data ?? new PlanningData();
        EnsureSeedFields(data);
        EnsureSeedOptions(data);
        return data;
    }

    public int ImportDropdownBackup(PlanningData data, string path)
    {
        var json = File.ReadAllText(path);
        var backup = JsonSerializer.Deserialize<DropdownBackup>(json, _jsonOptions);
        if (backup is null || backup.Type != "planning_dropdown_options")
        {
            throw new InvalidDataException("Die Datei ist kein gueltiges Dropdown-Backup.");
        }

        // Fields from the backup replace the current ones only if the backup has any; otherwise
        // the current fields are normalized and kept, so a file with options only still imports.
        var fields = NormalizeFields(backup.Fields.Count > 0 ? backup.Fields : data.PlanningFields);

        if (fields.Count == 0)
        {
            throw new InvalidDataException("Im Backup wurden keine gültigen Feldtypen gefunden.");
        }

        // Options whose key matches none of these fields are dropped; keys are compared ignoring
        // case.
        var existingKeys = fields.Select(f => f.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var imported = new List<PlanningOption>();
        foreach (var row in backup.Rows)
        {
            var key = row.FieldKey.Trim();
            var value = row.Value.Trim();
            if (!existingKeys.Contains(key) || string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            // Duplicates are checked only against rows already kept, so the first occurrence wins;
            // for example, 'Post' and ' post ' under the same key keep only 'Post'.
            var duplicate = imported.Any(o => o.FieldKey.Equals(key, StringComparison.OrdinalIgnoreCase)
                                              && o.Value.Equals(value, StringComparison.CurrentCultureIgnoreCase));
            if (duplicate)
            {
                continue;
            }

            // SortOrder is the count of options already kept for this key, so each key is
            // renumbered 0, 1, 2 in file order, whatever SortOrder the backup stored.
            imported.Add(new PlanningOption
            {
                FieldKey = key,
                Value = value,
                SortOrder = imported.Count(o => o.FieldKey.Equals(key, StringComparison.OrdinalIgnoreCase))
            });
        }

        // Both checks run before anything is assigned, so a rejected file leaves data unchanged;
        // fields and options are only ever replaced together.
        if (imported.Count == 0)
        {
            throw new InvalidDataException("Im Backup wurden keine gueltigen Dropdown-Werte gefunden.");
        }

        data.PlanningFields = fields;
        data.PlanningOptions = imported;
        return imported.Count;
    }

    private static PlanningData CreateSeedData()
    {
        var data = new PlanningData();
        EnsureSeedOptions(data);
        data.Employees.AddRange(
        [
            new Employee { DisplayName = "Muster MA 1", QualificationProfile = "Post" },
            new Employee { DisplayName = "Muster MA 2" },
            new Employee { DisplayName = "Muster MA 3" }
        ]);

        return data;
    }

    private static void EnsureSeedOptions(PlanningData data)
    {
        EnsureSeedFields(data);
        // A non-empty options list is left alone, so existing values are never merged with the
        // defaults.
        if (data.PlanningOptions.Count > 0)
        {
            return;
        }

        AddOptions(data, PlanningFieldDefinitions.Einsatzfeld, ["Archiv", "Post", "Telefon", "Empfang"]);
        AddOptions(data, PlanningFieldDefinitions.Arbeitsplatz, ["Platz 1", "Platz 2", "Platz 3"]);
        AddOptions(data, PlanningFieldDefinitions.Aufgabe1, ["Sortieren", "Scannen", "Ablage"]);
        AddOptions(data, PlanningFieldDefinitions.Aufgabe2, ["Nachkontrolle", "Rueckfragen", "Springer"]);
    }

    private static void AddOptions(PlanningData data, string fieldKey, IEnumerable<string> values)
    {
        var index = 0;
        foreach (var value in values)
        {
            // Each value's SortOrder is its position in the given list, starting at 0.
            data.PlanningOptions.Add(new PlanningOption { FieldKey = fieldKey, Value = value, SortOrder = index++ });
        }
    }

    private static void EnsureSeedFields(PlanningData data)
    {
        if (data.PlanningFields.Count > 0)
        {
            // Existing fields are cleaned rather than replaced, so changed labels are kept.
            data.PlanningFields = NormalizeFields(data.PlanningFields);
            return;
        }

        var index = 0;
        // Default fields follow the enumeration order of FieldLabels and are numbered from 0.
        data.PlanningFields = PlanningFieldDefinitions.FieldLabels
            .Select(pair => new PlanningField
            {
                Key = pair.Key,
                Label = pair.Value,
                SortOrder = index++
            })
            .ToList();
    }

    private static List<PlanningField> NormalizeFields(IEnumerable<PlanningField> rows)
    {
        var fields = new List<PlanningField>();
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var labels = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);

        // Rows are visited by stored order with the label as tiebreak, so on a clash the earlier
        // row wins; stored orders 5, 2, 9 become 0, 1, 2 in the order 2, 5, 9.
        foreach (var row in rows.OrderBy(f => f.SortOrder).ThenBy(f => f.Label, StringComparer.CurrentCultureIgnoreCase))
        {
            var key = row.Key.Trim();
            var label = row.Label.Trim();
            // A row is skipped if its trimmed key or label is blank, or repeats one already kept;
            // keys are compared ordinally and labels by current culture, both ignoring case.
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(label) || keys.Contains(key) || labels.Contains(label))
            {
                continue;
            }

            keys.Add(key);
            labels.Add(label);
            fields.Add(new PlanningField { Key = key, Label = label, SortOrder = fields.Count });
        }

        return fields;
    }

    /// <summary>
    /// Sits under the program's base directory, so the data file lives with the installed program.
    /// </summary>
    public string DataDirectory { get; } = Path.Combine(AppContext.BaseDirectory, "Daten");
    private static string LegacyDataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "PrineRa",
        "Einsatzplanung");

    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true
    };

    private sealed class DropdownBackup
    {
        public string Type { get; set; } = string.Empty;
        public int Version { get; set; }
        public DateTimeOffset ExportedAt { get; set; }
        public List<PlanningField> Fields { get; set; } = [];
        public List<PlanningOption> Rows { get; set; } = [];
    }

    /// <summary>
    /// Deserialized through its constructor, with JSON properties matched to the parameter names.
    /// </summary>
    private sealed record FullBackup(string Type, int Version, DateTimeOffset ExportedAt, PlanningData Data);
}

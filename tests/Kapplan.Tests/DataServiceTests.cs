/*
 * Runs the backup jobs, whose file dialogs need Windows, through PlanningDataService's export and
 * import, and the rules with which it loads a data file.
 */
using System.Text.Json;
using PrineRa.ToolShell.Models;
using PrineRa.ToolShell.Services;

namespace Kapplan.Tests;

/// <summary>
/// Checks how PlanningDataService exports and imports backups, and how Load cleans up a stored data
/// file. Each test starts from the data that Load creates when no file exists. It writes backup
/// files into the service's data folder and reads them back, and an import it refuses throws
/// InvalidDataException.
/// </summary>
public sealed class DataServiceTests : TestData
{
    private readonly PlanningDataService _service = new();

    private string BackupPath(string name) => Path.Combine(_service.DataDirectory, name);

    [Fact]
    public void DropdownBackupReplacesFieldsAndOptions()
    {
        var source = _service.Load();
        source.PlanningFields.Add(new PlanningField { Key = "raum", Label = "Raum", SortOrder = 4 });
        source.PlanningOptions.Add(new PlanningOption { FieldKey = "raum", Value = "R1" });
        _service.ExportDropdownBackup(source, BackupPath("dropdown.json"));
        var target = new PlanningData { PlanningFields = [new PlanningField { Key = "alt", Label = "Alt" }] };

        // The result counts the options taken over: the 13 that Load seeds plus R1. The target's
        // own field alt is replaced by the backup's fields.
        Assert.Equal(14, _service.ImportDropdownBackup(target, BackupPath("dropdown.json")));
        Assert.Equal(["einsatzfeld", "arbeitsplatz", "aufgabe1", "aufgabe2", "raum"], target.PlanningFields.Select(f => f.Key));
        Assert.Equal(["Platz 1", "Platz 2", "Platz 3"], target.PlanningOptions.Where(o => o.FieldKey == "arbeitsplatz").Select(o => o.Value));
    }

    [Fact]
    public void DropdownBackupImportChecksTypeAndContentsAndLeavesDataOnFailure()
    {
        var data = _service.Load();
        var options = data.PlanningOptions;
        File.WriteAllText(BackupPath("full.json"), """{ "Type": "planning_full_backup" }""");
        // This file has only an unknown field key and a blank value, so no row survives and the
        // import is refused.
        File.WriteAllText(BackupPath("empty.json"), """{ "Type": "planning_dropdown_options", "Rows": [ { "FieldKey": "unbekannt", "Value": "x" }, { "FieldKey": "einsatzfeld", "Value": " " } ] }""");
        // Keys and values are trimmed and compared ignoring case, so " post " repeats Post and is
        // dropped. Stored SortOrder values are renumbered from 0, so Lager's 7 becomes 1.
        File.WriteAllText(BackupPath("rows.json"), """{ "Type": "planning_dropdown_options", "Rows": [ { "FieldKey": " einsatzfeld ", "Value": "Post" }, { "FieldKey": "einsatzfeld", "Value": " post " }, { "FieldKey": "einsatzfeld", "Value": "Lager", "SortOrder": 7 } ] }""");

        Assert.Throws<InvalidDataException>(() => _service.ImportDropdownBackup(data, BackupPath("full.json")));
        Assert.Throws<InvalidDataException>(() => _service.ImportDropdownBackup(data, BackupPath("empty.json")));
        // A refused import leaves the list instance itself in place.
        Assert.Same(options, data.PlanningOptions);

        Assert.Equal(2, _service.ImportDropdownBackup(data, BackupPath("rows.json")));
        // The accepted import replaces every option, so only the two einsatzfeld values remain.
        // The file holds no fields, and the four fields stay.
        Assert.Equal([("einsatzfeld", "Post", 0), ("einsatzfeld", "Lager", 1)], data.PlanningOptions.Select(o => (o.FieldKey, o.Value, o.SortOrder)));
        Assert.Equal(4, data.PlanningFields.Count);
    }

    [Fact]
    public void FullBackupRestoresAllDataAndRejectsOtherFiles()
    {
        var data = _service.Load();
        data.PreventAbsentPlanning = true;
        data.Presences.Add(new EmployeePresence { EmployeeId = data.Employees[0].Id, Date = new DateOnly(2026, 12, 16), IsPresent = false, Status = "Urlaub" });
        data.DailyPlans.Add(new DailyPlan
        {
            Date = new DateOnly(2026, 12, 17),
            Entries = [new DailyPlanEntry { EmployeeId = data.Employees[1].Id, Einsatzfeld = "Post", CustomFields = { ["raum"] = "R1" } }]
        });
        _service.ExportFullBackup(data, BackupPath("full.json"));
        _service.ExportDropdownBackup(data, BackupPath("dropdown.json"));

        // Comparing serialized JSON checks every stored property at once, including the switch,
        // the presence and the custom field value.
        Assert.Equal(JsonSerializer.Serialize(data), JsonSerializer.Serialize(_service.ImportFullBackup(BackupPath("full.json"))));
        Assert.Throws<InvalidDataException>(() => _service.ImportFullBackup(BackupPath("dropdown.json")));
    }

    [Fact]
    public void LoadNormalizesStoredFieldsAndSeedsMissingOptions()
    {
        Directory.CreateDirectory(_service.DataDirectory);
        // Traced: " b " is trimmed. Key A repeats a ignoring case, and c's label b repeats B, so
        // both are dropped, as is the empty key. The rest are ordered by SortOrder (a 2, b 5) and
        // renumbered 0 and 1.
        File.WriteAllText(_service.DataPath, """{ "PlanningFields": [ { "Key": " b ", "Label": "B", "SortOrder": 5 }, { "Key": "a", "Label": "A", "SortOrder": 2 }, { "Key": "A", "Label": "C", "SortOrder": 9 }, { "Key": "c", "Label": "b", "SortOrder": 7 }, { "Key": "", "Label": "D" } ] }""");

        var data = _service.Load();

        Assert.Equal([("a", "A", 0), ("b", "B", 1)], data.PlanningFields.Select(f => (f.Key, f.Label, f.SortOrder)));
        Assert.Equal(13, data.PlanningOptions.Count);
        Assert.Empty(data.Employees);
    }
}

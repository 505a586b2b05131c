/*
 * Holds the rows that the pages show and edit: option and field editor rows, field choices,
 * export and overview rows, usage summaries and the attendance grid. They are filled by
 * MainWindowViewModel and read back by its save commands; the window edits their settable values
 * in place, and none of them raises change notifications, since the view model rebuilds the rows
 * instead of changing them.
 */
namespace PrineRa.ToolShell.Models;

public sealed class OptionEditorRow(string value)
{
    public string Value { get; set; } = value;
}

public sealed class FieldEditorRow(string key, string label)
{
    /// <summary>
    /// Empty for a row added in the editor; SaveFieldTypes then builds the key from the label.
    /// </summary>
    public string Key { get; } = key;
    public string Label { get; set; } = label;
}

public sealed record FieldChoice(string Key, string Label);

public sealed class OverviewDay
{
    public DateOnly Date { get; set; }
    public List<OverviewEntry> Entries { get; set; } = [];
}

/// <summary>
/// One plan entry as the overview card shows it; ExportRow adds the time of the last change.
/// </summary>
public class OverviewEntry
{
    public string Mitarbeiter { get; set; } = string.Empty;
    public string Einsatzfeld { get; set; } = string.Empty;
    public string Arbeitsplatz { get; set; } = string.Empty;
    public string Mo { get; set; } = string.Empty;
    public string Aufgabe1 { get; set; } = string.Empty;
    public string Aufgabe2 { get; set; } = string.Empty;
    public string Anmerkung { get; set; } = string.Empty;
}

public sealed class ExportRow : OverviewEntry
{
    public string LetzteAenderung { get; set; } = string.Empty;
}

public sealed class UsageSummary
{
    public string Mitarbeiter { get; set; } = string.Empty;
    public string EinsatzfeldHaeufigkeit { get; set; } = string.Empty;
    public string MoHaeufigkeit { get; set; } = string.Empty;
}

public sealed class AttendanceEmployeeRow
{
    public Guid EmployeeId { get; set; }
    public string Mitarbeiter { get; set; } = string.Empty;
    public List<AttendanceDayCell> Days { get; set; } = [];
}

public sealed class AttendanceDayCell
{
    public DateOnly Date { get; set; }
    public bool IsPresent { get; set; }
    public string Status { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}

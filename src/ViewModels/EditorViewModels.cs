/*
 * Holds the editable copies behind the employee editor and the rows of the daily planning grid.
 * The window edits them in place; MainWindowViewModel copies them back into PlanningData only
 * when a save command runs, so unsaved edits never reach the stored data.
 */
using PrineRa.ToolShell.Models;

namespace PrineRa.ToolShell.ViewModels;

public sealed class EmployeeEditorViewModel
{
    /// <summary>
    /// The defaults follow Employee's, so an editor that was never filled saves a new, active and
    /// plannable employee.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string DisplayName { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    public bool IsPlannable { get; set; } = true;
    public string InternalNote { get; set; } = string.Empty;
    public string QualificationProfile { get; set; } = string.Empty;

    public static EmployeeEditorViewModel FromEmployee(Employee employee) => new()
    {
        Id = employee.Id,
        DisplayName = employee.DisplayName,
        IsActive = employee.IsActive,
        IsPlannable = employee.IsPlannable,
        InternalNote = employee.InternalNote,
        QualificationProfile = employee.QualificationProfile
    };

    /// <summary>
    /// Returns a new Employee, so the stored one changes only when SaveEmployee replaces it.
    /// </summary>
    public Employee ToEmployee() => new()
    {
        Id = Id,
        DisplayName = DisplayName,
        IsActive = IsActive,
        IsPlannable = IsPlannable,
        InternalNote = InternalNote,
        QualificationProfile = QualificationProfile
    };
}

public sealed class DailyPlanEntryViewModel
{
    public Guid EmployeeId { get; set; }
    public string Mitarbeiter { get; set; } = string.Empty;
    public string Einsatzfeld { get; set; } = string.Empty;
    public string Arbeitsplatz { get; set; } = string.Empty;
    public string Aufgabe1 { get; set; } = string.Empty;
    public string Aufgabe2 { get; set; } = string.Empty;
    public bool MoKennzeichen { get; set; }
    /// <summary>
    /// One value per custom field type, bound by key from the extra planning columns.
    /// </summary>
    public Dictionary<string, string> CustomFields { get; set; } = new();
    public string Anmerkung { get; set; } = string.Empty;
    public DateTime UpdatedAt { get; set; }
    public bool IsPresent { get; set; }
    public string AnwesenheitHinweis { get; set; } = string.Empty;
}

/*
 * Holds the persisted planning model, which System.Text.Json writes as one document, plus small
 * view models for buttons, navigation and employee selection. The persisted classes use settable
 * properties with initial values, so properties missing from the JSON keep those values, and lists
 * start empty rather than null. Navigation and employee-selection items derive from
 * ObservableObject and raise change notifications only for IsSelected; everything else is fixed at
 * construction.
 */
using System.Windows.Input;
using PrineRa.ToolShell.Core;

namespace PrineRa.ToolShell.Models;

public sealed record ActionButtonModel(
    string Title,
    string Subtitle,
    string Icon,
    ICommand Command,
    bool IsPrimary = false,
    bool IsExport = false);

public sealed class NavigationItemModel(string title, string icon, bool isSelected, bool isSeparator = false) : ObservableObject
{
    private bool _isSelected = isSelected;

    public string Title { get; } = title;
    public string Icon { get; } = icon;
    public bool IsSeparator { get; } = isSeparator;
    /// <summary>
    /// Gives bindings complementary flags, so separators and clickable items can share one list.
    /// </summary>
    public bool IsNavigationItem => !IsSeparator;

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}

public sealed class PlanningData
{
    public bool PreventAbsentPlanning { get; set; }
    public List<Employee> Employees { get; set; } = [];
    public List<PlanningField> PlanningFields { get; set; } = [];
    public List<PlanningOption> PlanningOptions { get; set; } = [];
    public List<DailyPlan> DailyPlans { get; set; } = [];
    public List<EmployeePresence> Presences { get; set; } = [];
    public bool DefaultPresentWhenMissing { get; set; } = true;
    public bool ShowWeekendsInAttendance { get; set; } = true;
}

public sealed class Employee
{
    /// <summary>
    /// A new Id is generated for each constructed employee, but a deserialized Id replaces it, so
    /// Ids stay stable across loads; plan entries and presences refer to employees by this value.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string DisplayName { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    public bool IsPlannable { get; set; } = true;
    public string InternalNote { get; set; } = string.Empty;
    public string QualificationProfile { get; set; } = string.Empty;
}

public sealed class DailyPlan
{
    public DateOnly Date { get; set; }
    public List<DailyPlanEntry> Entries { get; set; } = [];
}

public sealed class DailyPlanEntry
{
    public Guid EmployeeId { get; set; }
    public string Einsatzfeld { get; set; } = string.Empty;
    public string Arbeitsplatz { get; set; } = string.Empty;
    public string Aufgabe1 { get; set; } = string.Empty;
    public string Aufgabe2 { get; set; } = string.Empty;
    public bool MoKennzeichen { get; set; }
    public Dictionary<string, string> CustomFields { get; set; } = new();
    public string Anmerkung { get; set; } = string.Empty;
    /// <summary>
    /// Set from local time at construction; a value read from JSON overwrites it.
    /// </summary>
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
}

public sealed class PlanningOption
{
    public string FieldKey { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public int SortOrder { get; set; }
}

public sealed class PlanningField
{
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public int SortOrder { get; set; }
}

public sealed class EmployeePresence
{
    public Guid EmployeeId { get; set; }
    public DateOnly Date { get; set; }
    /// <summary>
    /// Defaults to present, so a record whose JSON lacks IsPresent counts as present.
    /// </summary>
    public bool IsPresent { get; set; } = true;
    public string Status { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}

public sealed class AvailableEmployeeOption : ObservableObject
{
    private bool _isSelected;

    /// <summary>
    /// Id and name are copied at construction, so later edits to the Employee do not show here.
    /// </summary>
    public AvailableEmployeeOption(Employee employee, bool isSelected, bool isPresent, string presenceNote)
    {
        EmployeeId = employee.Id;
        DisplayName = employee.DisplayName;
        IsPresent = isPresent;
        PresenceNote = presenceNote;
        _isSelected = isSelected;
    }

    public Guid EmployeeId { get; }
    public string DisplayName { get; }
    public bool IsPresent { get; }
    public string PresenceNote { get; }
    /// <summary>
    /// For example, absent with note 'frei' gives 'nicht da: frei', while a blank or whitespace
    /// note gives just 'da' or 'nicht da'.
    /// </summary>
    public string PresenceText => IsPresent
        ? (string.IsNullOrWhiteSpace(PresenceNote) ? "da" : "da: " + PresenceNote)
        : (string.IsNullOrWhiteSpace(PresenceNote) ? "nicht da" : "nicht da: " + PresenceNote);
    /// <summary>
    /// Planning is allowed exactly when the employee is present; the selection state has no effect
    /// on it.
    /// </summary>
    public bool CanPlan => IsPresent;

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}

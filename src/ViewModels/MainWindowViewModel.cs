/*
 * Acts as the single view model behind the main window. It loads one PlanningData object from
 * PlanningDataService at construction, copies parts of it into observable collections for the
 * pages, and writes every committed edit back to that object before persisting it through
 * SaveData. Edits in the planning, attendance and option editors stay in the collections until a
 * save command copies them into _data; the Load, Refresh and Build methods then rebuild the
 * affected views. The selected date, overview anchor and range, and selected option field are the
 * shared inputs those rebuild methods read, and GetPresence supplies a default for days that have
 * no stored presence.
 */
using System.Collections.ObjectModel;
using PrineRa.ToolShell.Core;
using PrineRa.ToolShell.Models;
using PrineRa.ToolShell.Services;

namespace PrineRa.ToolShell.ViewModels;

/// <summary>
/// Each command is created with only an execute delegate, so every handler checks its own parameter
/// type and returns quietly when the parameter does not match.
/// </summary>
public sealed class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Initialised before the constructor body runs, so Load can be called first thing there;
    /// DataPath is also read from it.
    /// </summary>
    private readonly PlanningDataService _dataService = new();

    /// <summary>
    /// The one source of truth for all pages; ImportFullBackup replaces the whole object, so any
    /// list taken from it goes stale after an import.
    /// </summary>
    private PlanningData _data;
    private DateTime _selectedDate = DateTime.Today;
    private DateTime _overviewAnchorDate = DateTime.Today;
    private string _statusMessage = "Bereit";
    /// <summary>
    /// Starting key for the option editor; LoadFieldChoices moves it to the first defined field
    /// when this key no longer exists.
    /// </summary>
    private string _selectedOptionField = PlanningFieldDefinitions.Einsatzfeld;
    private Employee? _selectedEmployee;
    private EmployeeEditorViewModel _employeeEditor = new();
    /// <summary>
    /// The last range passed to BuildOverviewFromAnchor, in days relative to the anchor; the
    /// weekend toggles, employee deletion and backup import rebuild with it.
    /// </summary>
    private int _overviewDaysBefore = -7;
    private int _overviewDaysAfter = 7;
    private bool _showSaturdayInOverview;
    private bool _showSundayInOverview;
    /// <summary>
    /// 5 is the page Navigate assigns to Anwesenheit, so the window opens on attendance.
    /// </summary>
    private int _selectedPageIndex = 5;

    public MainWindowViewModel()
    {
        // Loaded first because every Load call below and several property getters read _data.
        _data = _dataService.Load();

        // The item built from empty strings is the separator, which Navigate ignores.
        NavigationItems = new ObservableCollection<NavigationItemModel>
        {
            new("Anwesenheit", "\uE8D1", true, false),
            new("Tagesplanung", "\uE787", false, false),
            new("Tagesplan-Export", "\uE8A5", false, false),
            new("Übersicht", "\uE9D2", false, false),
            new(string.Empty, string.Empty, false, true),
            new("Einstellungen", "\uE8F1", false, false),
            new("Mitarbeiterverwaltung", "\uE716", false, false),
            new("Über", "\uE946", false, false)
        };

        // The commands must exist before ActionButtons is built, because each button receives one
        // of these instances.
        NavigateCommand = new RelayCommand(Navigate);
        LoadDayCommand = new RelayCommand(LoadDay);
        SaveDayCommand = new RelayCommand(SaveDay);
        RemoveEntryCommand = new RelayCommand(RemoveEntry);
        SaveOptionsCommand = new RelayCommand(SaveOptions);
        AddOptionCommand = new RelayCommand(() => OptionRows.Add(new OptionEditorRow(string.Empty)));
        RemoveOptionCommand = new RelayCommand(RemoveOption);
        MoveOptionUpCommand = new RelayCommand(MoveOptionUp);
        MoveOptionDownCommand = new RelayCommand(MoveOptionDown);
        AddFieldTypeCommand = new RelayCommand(() => FieldRows.Add(new FieldEditorRow(string.Empty, string.Empty)));
        RemoveFieldTypeCommand = new RelayCommand(RemoveFieldType);
        SaveFieldTypesCommand = new RelayCommand(SaveFieldTypes);
        ExportOptionsCommand = new RelayCommand(ExportOptions);
        ImportOptionsCommand = new RelayCommand(ImportOptions);
        ExportFullBackupCommand = new RelayCommand(ExportFullBackup);
        ImportFullBackupCommand = new RelayCommand(ImportFullBackup);
        NewEmployeeCommand = new RelayCommand(NewEmployee);
        EditEmployeeCommand = new RelayCommand(EditEmployee);
        SaveEmployeeCommand = new RelayCommand(SaveEmployee);
        DeleteEmployeeCommand = new RelayCommand(DeleteEmployee);
        RefreshExportCommand = new RelayCommand(RefreshExport);
        SaveHtmlExportCommand = new RelayCommand(SaveHtmlExport);
        PrintExportCommand = new RelayCommand(PrintExport);
        // Each overview button passes a pair of day offsets around OverviewAnchorDate, and both
        // ends are inclusive: (-7, 7) covers 15 days and (-27, 0) covers 28 days ending on the
        // anchor.
        RefreshOverviewCommand = new RelayCommand(() => BuildOverviewFromAnchor(-7, 7));
        RefreshTwoWeeksAroundCommand = new RelayCommand(() => BuildOverviewFromAnchor(-14, 14));
        RefreshFourWeeksAroundCommand = new RelayCommand(() => BuildOverviewFromAnchor(-28, 28));
        RefreshFourWeeksPastCommand = new RelayCommand(() => BuildOverviewFromAnchor(-27, 0));
        RefreshFourWeeksFutureCommand = new RelayCommand(() => BuildOverviewFromAnchor(0, 27));
        SaveAttendanceCommand = new RelayCommand(SaveAttendance);

        ActionButtons = new ObservableCollection<ActionButtonModel>
        {
            new("Anwesenheit speichern", string.Empty, "\uE8FB", SaveAttendanceCommand, true, false),
            new("Planung speichern", string.Empty, "\uE74E", SaveDayCommand, false, false),
            new("Export aktualisieren", string.Empty, "\uE72C", RefreshExportCommand, false, false),
            new("Tagesplan Export", string.Empty, "\uE8A5", SaveHtmlExportCommand, false, true)
        };

        // Fills every page once from the loaded data. The status bar ends on the overview's
        // message because LoadAttendance sets none.
        LoadEmployees();
        LoadOptions();
        LoadDay();
        RefreshExport();
        BuildOverviewFromAnchor(-7, 7);
        LoadAttendance();
    }

    public string ToolName => "Kapplan";
    public string BrandName => "PrineRa.example";
    public string Version => "Version 1.0.0";
    public string LastStandDate => "17.05.2026";
    public string DeveloperUrl => "https://PrineRa.example";
    public string ContactMailto => "mailto:info@PrineRa.example";
    public string DataPath => _dataService.DataPath;

    public ObservableCollection<NavigationItemModel> NavigationItems { get; }
    public ObservableCollection<ActionButtonModel> ActionButtons { get; }
    /// <summary>
    /// Recomputed as a new list on every read, holding only the non-built-in fields in the field
    /// editor's order; LoadFieldChoices raises its change notice after field types change.
    /// </summary>
    public IReadOnlyList<PlanningField> CustomPlanningFields => _data.PlanningFields
        .Where(planningField => !IsBuiltInPlanningField(planningField.Key))
        .OrderBy(planningField => planningField.SortOrder)
        .ThenBy(planningField => planningField.Label, StringComparer.CurrentCultureIgnoreCase)
        .ToList();

    public RelayCommand NavigateCommand { get; }
    public RelayCommand LoadDayCommand { get; }
    public RelayCommand SaveDayCommand { get; }
    public RelayCommand RemoveEntryCommand { get; }
    public RelayCommand SaveOptionsCommand { get; }
    public RelayCommand AddOptionCommand { get; }
    public RelayCommand RemoveOptionCommand { get; }
    public RelayCommand MoveOptionUpCommand { get; }
    public RelayCommand MoveOptionDownCommand { get; }
    public RelayCommand AddFieldTypeCommand { get; }
    public RelayCommand RemoveFieldTypeCommand { get; }
    public RelayCommand SaveFieldTypesCommand { get; }
    public RelayCommand ExportOptionsCommand { get; }
    public RelayCommand ImportOptionsCommand { get; }
    public RelayCommand ExportFullBackupCommand { get; }
    public RelayCommand ImportFullBackupCommand { get; }
    public RelayCommand NewEmployeeCommand { get; }
    public RelayCommand EditEmployeeCommand { get; }
    public RelayCommand SaveEmployeeCommand { get; }
    public RelayCommand DeleteEmployeeCommand { get; }
    public RelayCommand RefreshExportCommand { get; }
    public RelayCommand SaveHtmlExportCommand { get; }
    public RelayCommand PrintExportCommand { get; }
    public RelayCommand RefreshOverviewCommand { get; }
    public RelayCommand RefreshTwoWeeksAroundCommand { get; }
    public RelayCommand RefreshFourWeeksAroundCommand { get; }
    public RelayCommand RefreshFourWeeksPastCommand { get; }
    public RelayCommand RefreshFourWeeksFutureCommand { get; }
    public RelayCommand SaveAttendanceCommand { get; }

    public int SelectedPageIndex
    {
        get => _selectedPageIndex;
        set => SetProperty(ref _selectedPageIndex, value);
    }

    /// <summary>
    /// A new date rebuilds the planning rows from the saved plan, so unsaved edits made on the
    /// previous date are dropped.
    /// </summary>
    public DateTime SelectedDate
    {
        get => _selectedDate;
        set
        {
            if (SetProperty(ref _selectedDate, value))
            {
                LoadDay();
                RefreshExport();
            }
        }
    }

    /// <summary>
    /// Any anchor change resets the overview to the 15-day window around the anchor, whatever range
    /// was chosen before.
    /// </summary>
    public DateTime OverviewAnchorDate
    {
        get => _overviewAnchorDate;
        set
        {
            if (SetProperty(ref _overviewAnchorDate, value))
            {
                BuildOverviewFromAnchor(-7, 7);
            }
        }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    /// <summary>
    /// Switching fields reloads the editor rows from _data, so unsaved rows of the previous field
    /// are lost.
    /// </summary>
    public string SelectedOptionField
    {
        get => _selectedOptionField;
        set
        {
            if (SetProperty(ref _selectedOptionField, value))
            {
                LoadOptionEditor();
                OnPropertyChanged(nameof(SelectedOptionFieldLabel));
            }
        }
    }

    /// <summary>
    /// Falls back to a generic caption when the selected key is not among the loaded choices.
    /// </summary>
    public string SelectedOptionFieldLabel =>
        OptionFieldChoices.FirstOrDefault(choice => choice.Key == SelectedOptionField)?.Label ?? "Dropdown-Werte";

    /// <summary>
    /// Only a non-null selection replaces the editor. Setting null, as NewEmployee and
    /// DeleteEmployee do, keeps whatever editor was assigned just before.
    /// </summary>
    public Employee? SelectedEmployee
    {
        get => _selectedEmployee;
        set
        {
            if (SetProperty(ref _selectedEmployee, value) && value is not null)
            {
                EmployeeEditor = EmployeeEditorViewModel.FromEmployee(value);
            }
        }
    }

    public EmployeeEditorViewModel EmployeeEditor
    {
        get => _employeeEditor;
        set => SetProperty(ref _employeeEditor, value);
    }

    /// <summary>
    /// SaveAttendance stores a presence only where it differs from this default or carries text, so
    /// flipping the default changes every unstored day at once. With true, an unmarked day reads
    /// present; after switching to false, the same day reads absent. Attendance and planning are
    /// rebuilt and the setting is saved immediately.
    /// </summary>
    public bool DefaultPresentWhenMissing
    {
        get => _data.DefaultPresentWhenMissing;
        set
        {
            if (_data.DefaultPresentWhenMissing != value)
            {
                _data.DefaultPresentWhenMissing = value;
                OnPropertyChanged(nameof(DefaultPresentWhenMissing));
                LoadAttendance();
                LoadDay();
                SaveData("Standardannahme gespeichert.");
            }
        }
    }

    /// <summary>
    /// Only SaveDay reads this rule; while it is on, SaveDay refuses to save if any planned row is
    /// absent.
    /// </summary>
    public bool PreventAbsentPlanning
    {
        get => _data.PreventAbsentPlanning;
        set
        {
            if (_data.PreventAbsentPlanning != value)
            {
                _data.PreventAbsentPlanning = value;
                OnPropertyChanged(nameof(PreventAbsentPlanning));
                SaveData("Planungsregel gespeichert.");
            }
        }
    }

    /// <summary>
    /// Affects only the attendance grid. The overview has its own Saturday and Sunday switches,
    /// which are plain fields and are not saved.
    /// </summary>
    public bool ShowWeekends
    {
        get => _data.ShowWeekendsInAttendance;
        set
        {
            if (_data.ShowWeekendsInAttendance != value)
            {
                _data.ShowWeekendsInAttendance = value;
                OnPropertyChanged(nameof(ShowWeekends));
                LoadAttendance();
                SaveData("Wochenendansicht gespeichert.");
            }
        }
    }

    /// <summary>
    /// Rebuilds with the remembered range instead of the default 15 days.
    /// </summary>
    public bool ShowSaturdayInOverview
    {
        get => _showSaturdayInOverview;
        set
        {
            if (SetProperty(ref _showSaturdayInOverview, value))
            {
                BuildOverviewFromAnchor(_overviewDaysBefore, _overviewDaysAfter);
            }
        }
    }

    public bool ShowSundayInOverview
    {
        get => _showSundayInOverview;
        set
        {
            if (SetProperty(ref _showSundayInOverview, value))
            {
                BuildOverviewFromAnchor(_overviewDaysBefore, _overviewDaysAfter);
            }
        }
    }

    /// <summary>
    /// Notified from LoadDay, which the SelectedDate setter calls.
    /// </summary>
    public string SelectedDateLabel => DateOnly.FromDateTime(SelectedDate).ToString("dd.MM.yyyy");
    /// <summary>
    /// Counts over the Employees collection rather than _data, so it is current only after
    /// LoadEmployees; SaveData also raises it again.
    /// </summary>
    public string EmployeeCountText => $"{Employees.Count(e => e.IsActive)} aktive Mitarbeiter, {Employees.Count(e => e.IsPlannable && e.IsActive)} planbar";

    public ObservableCollection<AvailableEmployeeOption> AvailableEmployees { get; } = new();
    public ObservableCollection<DailyPlanEntryViewModel> DailyEntries { get; } = new();
    public ObservableCollection<string> EinsatzfeldOptions { get; } = new();
    public ObservableCollection<string> ArbeitsplatzOptions { get; } = new();
    public ObservableCollection<string> Aufgabe1Options { get; } = new();
    public ObservableCollection<string> Aufgabe2Options { get; } = new();
    public ObservableCollection<OptionEditorRow> OptionRows { get; } = new();
    public ObservableCollection<Employee> Employees { get; } = new();
    public ObservableCollection<ExportRow> ExportRows { get; } = new();
    public ObservableCollection<OverviewDay> OverviewDays { get; } = new();
    public ObservableCollection<UsageSummary> UsageSummaries { get; } = new();
    public ObservableCollection<AttendanceEmployeeRow> AttendanceRows { get; } = new();
    public ObservableCollection<FieldChoice> OptionFieldChoices { get; } = new();
    public ObservableCollection<FieldEditorRow> FieldRows { get; } = new();

    /// <summary>
    /// The page index comes from the title, not the item's position, because the separator takes a
    /// slot in NavigationItems; the loop index is only a fallback for unknown titles. All other
    /// items are deselected, and an item whose IsNavigationItem is false is never marked selected.
    /// </summary>
    private void Navigate(object? parameter)
    {
        if (parameter is not NavigationItemModel selected)
        {
            return;
        }
        if (selected.IsSeparator)
        {
            return;
        }

        for (var i = 0; i < NavigationItems.Count; i++)
        {
            NavigationItems[i].IsSelected = NavigationItems[i].IsNavigationItem && ReferenceEquals(NavigationItems[i], selected);
            if (NavigationItems[i].IsSelected)
            {
                SelectedPageIndex = selected.Title switch
                {
                    "Tagesplanung" => 0,
                    "Tagesplan-Export" => 2,
                    "Übersicht" => 3,
                    "Mitarbeiterverwaltung" => 4,
                    "Anwesenheit" => 5,
                    "Einstellungen" => 1,
                    "Über" => 6,
                    _ => i
                };
            }
        }
        StatusMessage = $"{selected.Title} geöffnet";
    }

    /// <summary>
    /// Rebuilds the UI list from _data, sorted by display name ignoring case; the collection holds
    /// the same Employee instances as _data.
    /// </summary>
    private void LoadEmployees()
    {
        Employees.Clear();
        foreach (var employee in _data.Employees.OrderBy(e => e.DisplayName, StringComparer.CurrentCultureIgnoreCase))
        {
            Employees.Add(employee);
        }
        OnPropertyChanged(nameof(EmployeeCountText));
    }

    /// <summary>
    /// Keeps _data.Employees itself in display-name order, so the saved data follows the same
    /// order.
    /// </summary>
    private void SortEmployeesData()
    {
        _data.Employees = _data.Employees.OrderBy(e => e.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// LoadFieldChoices runs first because it may correct SelectedOptionField, which
    /// LoadOptionEditor then reads. The four fixed lists cover only the built-in keys.
    /// </summary>
    private void LoadOptions()
    {
        LoadFieldChoices();

        FillOptions(EinsatzfeldOptions, PlanningFieldDefinitions.Einsatzfeld);
        FillOptions(ArbeitsplatzOptions, PlanningFieldDefinitions.Arbeitsplatz);
        FillOptions(Aufgabe1Options, PlanningFieldDefinitions.Aufgabe1);
        FillOptions(Aufgabe2Options, PlanningFieldDefinitions.Aufgabe2);
        LoadOptionEditor();
    }

    /// <summary>
    /// Choices and the field editor follow SortOrder, then label ignoring case.
    /// </summary>
    private void LoadFieldChoices()
    {
        OptionFieldChoices.Clear();
        foreach (var field in _data.PlanningFields.OrderBy(f => f.SortOrder).ThenBy(f => f.Label, StringComparer.CurrentCultureIgnoreCase))
        {
            OptionFieldChoices.Add(new FieldChoice(field.Key, field.Label));
        }

        // When the selected key is gone, the backing field is set directly and notified by hand.
        // Going through the setter would also run LoadOptionEditor, which LoadOptions calls right
        // after this anyway.
        if (OptionFieldChoices.Count > 0 && OptionFieldChoices.All(field => field.Key != SelectedOptionField))
        {
            _selectedOptionField = OptionFieldChoices[0].Key;
            OnPropertyChanged(nameof(SelectedOptionField));
        }

        LoadFieldEditor();
        OnPropertyChanged(nameof(SelectedOptionFieldLabel));
        OnPropertyChanged(nameof(CustomPlanningFields));
    }

    private void LoadFieldEditor()
    {
        FieldRows.Clear();
        foreach (var field in _data.PlanningFields.OrderBy(f => f.SortOrder).ThenBy(f => f.Label, StringComparer.CurrentCultureIgnoreCase))
        {
            FieldRows.Add(new FieldEditorRow(field.Key, field.Label));
        }
    }

    /// <summary>
    /// Options match the field key by ordinal, case-sensitive equality and are ordered by
    /// SortOrder, then by value ignoring case.
    /// </summary>
    private void FillOptions(ObservableCollection<string> target, string fieldKey)
    {
        target.Clear();
        foreach (var value in _data.PlanningOptions
            .Where(o => o.FieldKey == fieldKey)
            .OrderBy(o => o.SortOrder)
            .ThenBy(o => o.Value, StringComparer.CurrentCultureIgnoreCase)
            .Select(o => o.Value))
        {
            target.Add(value);
        }
    }

    /// <summary>
    /// Orders by SortOrder only, since SaveOptions writes consecutive SortOrder values. An empty
    /// field still gets one blank row so there is somewhere to type.
    /// </summary>
    private void LoadOptionEditor()
    {
        OptionRows.Clear();
        foreach (var option in _data.PlanningOptions.Where(o => o.FieldKey == SelectedOptionField).OrderBy(o => o.SortOrder))
        {
            OptionRows.Add(new OptionEditorRow(option.Value));
        }

        if (OptionRows.Count == 0)
        {
            OptionRows.Add(new OptionEditorRow(string.Empty));
        }
        OnPropertyChanged(nameof(SelectedOptionFieldLabel));
    }

    /// <summary>
    /// Saving replaces every option of the selected field. Values are trimmed, blanks are dropped,
    /// and case-insensitive duplicates collapse to their first spelling before being numbered in
    /// editor order: rows " Netz", "netz", "", "Server" become Netz with SortOrder 0 and Server
    /// with 1. LoadOptions then refreshes the dropdown lists and the editor.
    /// </summary>
    private void SaveOptions()
    {
        var values = OptionRows
            .Select(o => o.Value.Trim())
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        _data.PlanningOptions.RemoveAll(o => o.FieldKey == SelectedOptionField);
        for (var i = 0; i < values.Count; i++)
        {
            _data.PlanningOptions.Add(new PlanningOption
            {
                FieldKey = SelectedOptionField,
                Value = values[i],
                SortOrder = i
            });
        }

        SaveData("Dropdown-Feld gespeichert.");
        LoadOptions();
    }

    /// <summary>
    /// Only removes the editor row; _data does not change until SaveFieldTypes runs.
    /// </summary>
    private void RemoveFieldType(object? parameter)
    {
        if (parameter is FieldEditorRow row)
        {
            FieldRows.Remove(row);
        }
    }

    /// <summary>
    /// Rebuilds the whole field list from the editor rows. Blank labels and labels that repeat an
    /// earlier one (ignoring case) are skipped. Every kept row, existing ones included, gets its
    /// key through CreateFieldKey, so keys are normalised and unique against those already taken in
    /// this loop, and SortOrder follows row order.
    /// </summary>
    private void SaveFieldTypes()
    {
        var fields = new List<PlanningField>();
        var seenLabels = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var row in FieldRows)
        {
            var label = row.Label.Trim();
            if (string.IsNullOrWhiteSpace(label) || seenLabels.Contains(label))
            {
                continue;
            }

            // A new row has no key, so its key comes from the label: a new row labelled "Raum 2"
            // gets raum2, or raum22 if an earlier row already took raum2.
            var key = string.IsNullOrWhiteSpace(row.Key)
                ? CreateFieldKey(label, keys)
                : CreateFieldKey(row.Key, keys);
            seenLabels.Add(label);
            keys.Add(key);
            fields.Add(new PlanningField
            {
                Key = key,
                Label = label,
                SortOrder = fields.Count
            });
        }

        // At least one field must remain. When none does, the editor is reset from _data and the
        // edits are discarded.
        if (fields.Count == 0)
        {
            StatusMessage = "Mindestens ein Feldtyp ist erforderlich.";
            LoadFieldEditor();
            return;
        }

        var validKeys = fields.Select(field => field.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);

        _data.PlanningFields = fields;
        // Options of any field key that is no longer defined are deleted, including those of a
        // removed built-in field.
        _data.PlanningOptions.RemoveAll(option => !validKeys.Contains(option.FieldKey));

        // The setter is bypassed as in LoadFieldChoices. LoadOptions below reloads the editor for
        // the new key, and LoadDay rebuilds the rows so their custom fields match the new list.
        if (!validKeys.Contains(SelectedOptionField))
        {
            _selectedOptionField = fields[0].Key;
            OnPropertyChanged(nameof(SelectedOptionField));
        }

        SaveData("Feldtypen gespeichert.");
        LoadOptions();
        LoadDay();
    }

    /// <summary>
    /// Matches the key ignoring case and orders like FillOptions; an unknown key gives an empty
    /// list.
    /// </summary>
    public List<string> GetOptionsForField(string fieldKey)
    {
        return _data.PlanningOptions
            .Where(option => option.FieldKey.Equals(fieldKey, StringComparison.OrdinalIgnoreCase))
            .OrderBy(option => option.SortOrder)
            .ThenBy(option => option.Value, StringComparer.CurrentCultureIgnoreCase)
            .Select(option => option.Value)
            .ToList();
    }

    /// <summary>
    /// Lower-cases first so capital umlauts are replaced too, then keeps only letters and digits:
    /// "Größe / Typ" becomes groessetyp. Input with no letters or digits falls back to feld. A
    /// collision appends 2, 3 and so on, so with feld and feld2 taken the result is feld3.
    /// existingKeys is only read here; the caller adds the result.
    /// </summary>
    private static string CreateFieldKey(string source, HashSet<string> existingKeys)
    {
        var normalized = source.Trim().ToLowerInvariant()
            .Replace("ä", "ae")
            .Replace("ö", "oe")
            .Replace("ü", "ue")
            .Replace("ß", "ss");
        var builder = new System.Text.StringBuilder();
        foreach (var character in normalized)
        {
            if (char.IsLetterOrDigit(character))
            {
                builder.Append(character);
            }
        }

        var baseKey = builder.Length == 0 ? "feld" : builder.ToString();
        var key = baseKey;
        var suffix = 2;
        while (existingKeys.Contains(key))
        {
            key = baseKey + suffix;
            suffix++;
        }

        return key;
    }

    /// <summary>
    /// Always leaves at least one blank row, as LoadOptionEditor does.
    /// </summary>
    private void RemoveOption(object? parameter)
    {
        if (parameter is OptionEditorRow row)
        {
            OptionRows.Remove(row);
        }
        if (OptionRows.Count == 0)
        {
            OptionRows.Add(new OptionEditorRow(string.Empty));
        }
    }

    /// <summary>
    /// Moves stop at the ends. The new order reaches _data only through SaveOptions, which numbers
    /// rows by position.
    /// </summary>
    private void MoveOptionUp(object? parameter)
    {
        if (parameter is not OptionEditorRow row)
        {
            return;
        }
        var index = OptionRows.IndexOf(row);
        if (index > 0)
        {
            OptionRows.Move(index, index - 1);
        }
    }

    private void MoveOptionDown(object? parameter)
    {
        if (parameter is not OptionEditorRow row)
        {
            return;
        }
        var index = OptionRows.IndexOf(row);
        // IndexOf returns -1 for a row that is not in the list, and the lower bound rules that
        // case out.
        if (index >= 0 && index < OptionRows.Count - 1)
        {
            OptionRows.Move(index, index + 1);
        }
    }

    /// <summary>
    /// With no saved plan for the date, every active, plannable employee starts selected. Once a
    /// plan exists, only its entries are selected, so a plan saved with no entries keeps everyone
    /// unselected. Rows come from saved entries of selected employees who are still active and
    /// plannable. Each option is wired to AvailableEmployeeChanged so that ticking a box adds or
    /// removes a row.
    /// </summary>
    private void LoadDay()
    {
        var date = DateOnly.FromDateTime(SelectedDate);
        var plan = _data.DailyPlans.FirstOrDefault(p => p.Date == date);
        var selectedIds = plan?.Entries.Select(e => e.EmployeeId).ToHashSet()
            ?? _data.Employees.Where(e => e.IsActive && e.IsPlannable).Select(e => e.Id).ToHashSet();

        AvailableEmployees.Clear();
        foreach (var employee in _data.Employees.Where(e => e.IsActive && e.IsPlannable).OrderBy(e => e.DisplayName, StringComparer.CurrentCultureIgnoreCase))
        {
            var presence = GetPresence(employee.Id, date);
            var option = new AvailableEmployeeOption(employee, selectedIds.Contains(employee.Id), presence.IsPresent, CombinePresenceText(presence.Status, presence.Note));
            option.PropertyChanged += AvailableEmployeeChanged;
            AvailableEmployees.Add(option);
        }

        DailyEntries.Clear();
        foreach (var employee in _data.Employees
            .Where(e => selectedIds.Contains(e.Id) && e.IsActive && e.IsPlannable)
            .OrderBy(e => e.DisplayName, StringComparer.CurrentCultureIgnoreCase))
        {
            var source = plan?.Entries.FirstOrDefault(e => e.EmployeeId == employee.Id);
            AddDailyEntry(employee, source);
        }

        OnPropertyChanged(nameof(SelectedDateLabel));
        StatusMessage = "Tagesplanung geladen.";
    }

    /// <summary>
    /// Reacts only to IsSelected. Selecting adds an empty row unless the employee already has one;
    /// unselecting removes the row together with its unsaved values. When RemoveEntry clears
    /// IsSelected, the row is already gone and nothing more happens.
    /// </summary>
    private void AvailableEmployeeChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(AvailableEmployeeOption.IsSelected) || sender is not AvailableEmployeeOption option)
        {
            return;
        }

        if (option.IsSelected)
        {
            var employee = _data.Employees.FirstOrDefault(d => d.Id == option.EmployeeId);
            if (employee is not null && DailyEntries.All(entry => entry.EmployeeId != employee.Id))
            {
                AddDailyEntry(employee, null);
            }
        }
        else
        {
            var row = DailyEntries.FirstOrDefault(entry => entry.EmployeeId == option.EmployeeId);
            if (row is not null)
            {
                DailyEntries.Remove(row);
            }
        }
    }

    /// <summary>
    /// Copies saved values when source is given; otherwise the row starts empty with UpdatedAt set
    /// to now. Presence is read for the selected date. An absent employee's hint gets a prefix:
    /// status Urlaub without a note gives "Nicht anwesend: Urlaub", and with no text at all just
    /// "Nicht anwesend".
    /// </summary>
    private void AddDailyEntry(Employee employee, DailyPlanEntry? source)
    {
        var date = DateOnly.FromDateTime(SelectedDate);
        var presence = GetPresence(employee.Id, date);

        DailyEntries.Add(new DailyPlanEntryViewModel
        {
            EmployeeId = employee.Id,
            Mitarbeiter = employee.DisplayName,
            Einsatzfeld = source?.Einsatzfeld ?? string.Empty,
            Arbeitsplatz = source?.Arbeitsplatz ?? string.Empty,
            MoKennzeichen = source?.MoKennzeichen ?? false,
            Aufgabe1 = source?.Aufgabe1 ?? string.Empty,
            Aufgabe2 = source?.Aufgabe2 ?? string.Empty,
            CustomFields = BuildCustomFieldValues(source?.CustomFields),
            Anmerkung = source?.Anmerkung ?? string.Empty,
            UpdatedAt = source?.UpdatedAt ?? DateTime.Now,
            IsPresent = presence.IsPresent,
            AnwesenheitHinweis = presence.IsPresent
                ? CombinePresenceText(presence.Status, presence.Note)
                : $"Nicht anwesend{(string.IsNullOrWhiteSpace(CombinePresenceText(presence.Status, presence.Note)) ? string.Empty : ": " + CombinePresenceText(presence.Status, presence.Note))}"
        });
    }

    /// <summary>
    /// Replaces the whole plan for the date with the current rows. Text is trimmed, only non-blank
    /// values of defined custom fields are kept, and every entry gets the current time, edited or
    /// not. With PreventAbsentPlanning on, a single absent row blocks the save. Afterwards
    /// planning, export and the default 15-day overview are rebuilt from stored data.
    /// </summary>
    private void SaveDay()
    {
        if (PreventAbsentPlanning && DailyEntries.Any(e => !e.IsPresent))
        {
            StatusMessage = "Speichern abgebrochen: Nicht anwesende Mitarbeiter sind eingeplant.";
            return;
        }

        var date = DateOnly.FromDateTime(SelectedDate);
        _data.DailyPlans.RemoveAll(p => p.Date == date);
        _data.DailyPlans.Add(new DailyPlan
        {
            Date = date,
            Entries = DailyEntries.Select(entry => new DailyPlanEntry
            {
                EmployeeId = entry.EmployeeId,
                Einsatzfeld = entry.Einsatzfeld.Trim(),
                Arbeitsplatz = entry.Arbeitsplatz.Trim(),
                MoKennzeichen = entry.MoKennzeichen,
                Aufgabe1 = entry.Aufgabe1.Trim(),
                Aufgabe2 = entry.Aufgabe2.Trim(),
                CustomFields = BuildSavedCustomFields(entry.CustomFields),
                Anmerkung = entry.Anmerkung.Trim(),
                UpdatedAt = DateTime.Now
            }).ToList()
        });

        SaveData("Tagesplanung gespeichert.");
        LoadDay();
        RefreshExport();
        BuildOverviewFromAnchor(-7, 7);
    }

    /// <summary>
    /// The row is removed first and the matching checkbox cleared after, which keeps both lists in
    /// step; the checkbox handler then finds no row left to remove.
    /// </summary>
    private void RemoveEntry(object? parameter)
    {
        if (parameter is DailyPlanEntryViewModel row)
        {
            DailyEntries.Remove(row);
            var option = AvailableEmployees.FirstOrDefault(e => e.EmployeeId == row.EmployeeId);
            if (option is not null)
            {
                option.IsSelected = false;
            }
        }
    }

    /// <summary>
    /// The editor is replaced before SelectedEmployee is cleared, and clearing leaves the editor
    /// alone, so the fresh one with its new Id stays. Saving it appends an employee because no
    /// stored Id matches.
    /// </summary>
    private void NewEmployee()
    {
        EmployeeEditor = new EmployeeEditorViewModel { Id = Guid.NewGuid(), IsActive = true, IsPlannable = true };
        SelectedEmployee = null;
        StatusMessage = "Neuer Mitarbeiter.";
    }

    private void EditEmployee(object? parameter)
    {
        if (parameter is Employee employee)
        {
            SelectedEmployee = employee;
        }
    }

    /// <summary>
    /// ToEmployee produces a new object, which replaces the stored employee with the same Id or is
    /// appended. The list is then re-sorted and saved, and every view that lists employees is
    /// reloaded.
    /// </summary>
    private void SaveEmployee()
    {
        var employee = EmployeeEditor.ToEmployee();
        if (string.IsNullOrWhiteSpace(employee.DisplayName))
        {
            StatusMessage = "Anzeigename oder Kürzel ist ein Pflichtfeld.";
            return;
        }

        var index = _data.Employees.FindIndex(e => e.Id == employee.Id);
        if (index >= 0)
        {
            _data.Employees[index] = employee;
        }
        else
        {
            _data.Employees.Add(employee);
        }

        SortEmployeesData();
        SaveData("Mitarbeiter gespeichert.");
        LoadEmployees();
        LoadDay();
        LoadAttendance();
    }

    /// <summary>
    /// After confirmation, the employee, their presences and their plan entries are removed. Any
    /// plan left without entries is then dropped, including one that was saved empty on purpose.
    /// The editor resets to a blank new employee and all views are rebuilt, the overview with the
    /// remembered range.
    /// </summary>
    private void DeleteEmployee()
    {
        if (SelectedEmployee is null)
        {
            StatusMessage = "Bitte zuerst einen Mitarbeiter auswählen.";
            return;
        }

        var result = System.Windows.MessageBox.Show(
            $"Mitarbeiter \"{SelectedEmployee.DisplayName}\" wirklich ersatzlos löschen? Alle Anwesenheiten und Planungseinträge dieses Mitarbeiters werden ebenfalls entfernt.",
            "Mitarbeiter löschen",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);

        if (result != System.Windows.MessageBoxResult.Yes)
        {
            StatusMessage = "Löschen abgebrochen.";
            return;
        }

        var employeeId = SelectedEmployee.Id;
        _data.Employees.RemoveAll(e => e.Id == employeeId);
        _data.Presences.RemoveAll(p => p.EmployeeId == employeeId);
        foreach (var plan in _data.DailyPlans)
        {
            plan.Entries.RemoveAll(entry => entry.EmployeeId == employeeId);
        }
        _data.DailyPlans.RemoveAll(plan => plan.Entries.Count == 0);

        SelectedEmployee = null;
        EmployeeEditor = new EmployeeEditorViewModel { Id = Guid.NewGuid(), IsActive = true, IsPlannable = true };
        SortEmployeesData();
        SaveData("Mitarbeiter gelöscht.");
        LoadEmployees();
        LoadDay();
        LoadAttendance();
        RefreshExport();
        BuildOverviewFromAnchor(_overviewDaysBefore, _overviewDaysAfter);
    }

    /// <summary>
    /// Reads the saved plan, not the rows on the planning page, so unsaved edits do not appear.
    /// Entries are sorted by display name, and those whose employee no longer exists are skipped;
    /// custom fields are not part of the export rows. Without a plan the list stays empty.
    /// </summary>
    private void RefreshExport()
    {
        ExportRows.Clear();
        var date = DateOnly.FromDateTime(SelectedDate);
        var plan = _data.DailyPlans.FirstOrDefault(p => p.Date == date);
        if (plan is not null)
        {
            foreach (var entry in plan.Entries.OrderBy(e => _data.Employees.FirstOrDefault(employee => employee.Id == e.EmployeeId)?.DisplayName ?? string.Empty, StringComparer.CurrentCultureIgnoreCase))
            {
                var employee = _data.Employees.FirstOrDefault(e => e.Id == entry.EmployeeId);
                if (employee is null)
                {
                    continue;
                }

                ExportRows.Add(new ExportRow
                {
                    Mitarbeiter = employee.DisplayName,
                    Einsatzfeld = entry.Einsatzfeld,
                    Arbeitsplatz = entry.Arbeitsplatz,
                    Mo = entry.MoKennzeichen ? "Ja" : "Nein",
                    Aufgabe1 = entry.Aufgabe1,
                    Aufgabe2 = entry.Aufgabe2,
                    Anmerkung = entry.Anmerkung,
                    LetzteAenderung = entry.UpdatedAt.ToString("dd.MM.yyyy HH:mm")
                });
            }
        }

        StatusMessage = "Tagesplan-Export aktualisiert.";
    }

    /// <summary>
    /// Writes whatever is currently in ExportRows, so the file matches the last refresh; the
    /// default file name carries the date as yyyyMMdd.
    /// </summary>
    private void SaveHtmlExport()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "HTML-Datei (*.html)|*.html",
            FileName = $"Tagesplan_{DateOnly.FromDateTime(SelectedDate):yyyyMMdd}.html"
        };

        if (dialog.ShowDialog() == true)
        {
            File.WriteAllText(dialog.FileName, BuildDailyPlanHtml(DateOnly.FromDateTime(SelectedDate), ExportRows), System.Text.Encoding.UTF8);
            StatusMessage = "HTML-Datei exportiert.";
        }
    }

    /// <summary>
    /// Builds the same eight columns as the HTML export into a FlowDocument. An infinite column
    /// width keeps the content in a single column across the page instead of the default
    /// multi-column flow.
    /// </summary>
    private void PrintExport()
    {
        var document = new System.Windows.Documents.FlowDocument
        {
            PagePadding = new System.Windows.Thickness(35),
            ColumnWidth = double.PositiveInfinity,
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
            FontSize = 11
        };

        document.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run($"Tagesplan {SelectedDateLabel}"))
        {
            FontSize = 18,
            FontWeight = System.Windows.FontWeights.SemiBold
        });

        var table = new System.Windows.Documents.Table();
        // The column count must match the eight header and value arrays below.
        for (var i = 0; i < 8; i++)
        {
            table.Columns.Add(new System.Windows.Documents.TableColumn());
        }

        var rowGroup = new System.Windows.Documents.TableRowGroup();
        table.RowGroups.Add(rowGroup);

        var headerRow = new System.Windows.Documents.TableRow();
        rowGroup.Rows.Add(headerRow);
        foreach (var header in new[] { "Mitarbeiter", "Einsatzfeld", "Platz / Arbeitsplatz", "HO/MO", "Aufgabe 1", "Aufgabe 2", "Anmerkung", "Letzte Änderung" })
        {
            headerRow.Cells.Add(new System.Windows.Documents.TableCell(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(header)))
            {
                FontWeight = System.Windows.FontWeights.SemiBold,
                Padding = new System.Windows.Thickness(4)
            });
        }

        foreach (var exportRow in ExportRows)
        {
            var row = new System.Windows.Documents.TableRow();
            rowGroup.Rows.Add(row);
            foreach (var value in new[]
            {
                exportRow.Mitarbeiter,
                exportRow.Einsatzfeld,
                exportRow.Arbeitsplatz,
                exportRow.Mo,
                exportRow.Aufgabe1,
                exportRow.Aufgabe2,
                exportRow.Anmerkung,
                exportRow.LetzteAenderung
            })
            {
                // Blank values print as a dash, as in the HTML export.
                row.Cells.Add(new System.Windows.Documents.TableCell(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(string.IsNullOrWhiteSpace(value) ? "-" : value)))
                {
                    Padding = new System.Windows.Thickness(4)
                });
            }
        }

        document.Blocks.Add(table);
        var printDialog = new System.Windows.Controls.PrintDialog();
        if (printDialog.ShowDialog() == true)
        {
            // PrintDocument needs a paginator, which FlowDocument exposes only through
            // IDocumentPaginatorSource.
            printDialog.PrintDocument(((System.Windows.Documents.IDocumentPaginatorSource)document).DocumentPaginator, $"Tagesplan {SelectedDateLabel}");
            StatusMessage = "Druckauftrag gesendet.";
        }
    }

    /// <summary>
    /// Every text inserted into the page, including the date and headers, goes through HtmlEncode,
    /// so characters such as &lt; or &amp; in values are encoded rather than read as markup. The
    /// value order must stay aligned with the header array.
    /// </summary>
    private static string BuildDailyPlanHtml(DateOnly date, IEnumerable<ExportRow> rows)
    {
        var builder = new System.Text.StringBuilder();
        builder.Append("<!doctype html><html lang=\"de\"><head><meta charset=\"utf-8\"><title>Tagesplan ");
        builder.Append(System.Net.WebUtility.HtmlEncode(date.ToString("dd.MM.yyyy")));
        builder.Append("</title><style>body{font-family:Segoe UI,Arial,sans-serif;color:#1f2a44}table{border-collapse:collapse;width:100%}th,td{border:1px solid #ccd6e6;padding:8px;text-align:left}th{background:#edf4ff}</style></head><body>");
        builder.Append("<h1>Tagesplan ");
        builder.Append(System.Net.WebUtility.HtmlEncode(date.ToString("dd.MM.yyyy")));
        builder.Append("</h1><table><thead><tr>");

        foreach (var header in new[] { "Mitarbeiter", "Einsatzfeld", "Platz / Arbeitsplatz", "HO/MO", "Aufgabe 1", "Aufgabe 2", "Anmerkung", "Letzte Änderung" })
        {
            builder.Append("<th>");
            builder.Append(System.Net.WebUtility.HtmlEncode(header));
            builder.Append("</th>");
        }

        builder.Append("</tr></thead><tbody>");
        foreach (var row in rows)
        {
            builder.Append("<tr>");
            var values = new[]
            {
                row.Mitarbeiter,
                row.Einsatzfeld,
                row.Arbeitsplatz,
                row.Mo,
                row.Aufgabe1,
                row.Aufgabe2,
                row.Anmerkung,
                row.LetzteAenderung
            };

            foreach (var value in values)
            {
                builder.Append("<td>");
                builder.Append(System.Net.WebUtility.HtmlEncode(string.IsNullOrWhiteSpace(value) ? "-" : value));
                builder.Append("</td>");
            }
            builder.Append("</tr>");
        }
        builder.Append("</tbody></table></body></html>");
        return builder.ToString();
    }

    /// <summary>
    /// Remembers the offsets so later rebuilds keep the same span; DateOnly.AddDays handles month
    /// and year boundaries.
    /// </summary>
    private void BuildOverviewFromAnchor(int daysBefore, int daysAfter)
    {
        _overviewDaysBefore = daysBefore;
        _overviewDaysAfter = daysAfter;
        var anchor = DateOnly.FromDateTime(OverviewAnchorDate);
        BuildOverview(anchor.AddDays(daysBefore), anchor.AddDays(daysAfter));
    }

    /// <summary>
    /// A day card is built for every visible date in the inclusive range, even without a plan, and
    /// entries whose employee no longer exists drop out through their blank name. The usage table
    /// uses only plans in the range on visible days. Per employee, Einsatzfeld values are counted
    /// by exact text and listed alphabetically, so Support, Support, Netz gives "Netz 1x, Support
    /// 2x". MoHaeufigkeit counts entries with MoKennzeichen set.
    /// </summary>
    private void BuildOverview(DateOnly start, DateOnly end)
    {
        OverviewDays.Clear();
        UsageSummaries.Clear();

        for (var cursor = start; cursor <= end; cursor = cursor.AddDays(1))
        {
            if (!IsOverviewDayVisible(cursor))
            {
                continue;
            }

            var day = _data.DailyPlans.FirstOrDefault(p => p.Date == cursor);
            var overviewDay = new OverviewDay
            {
                Date = cursor,
                Entries = (day?.Entries ?? [])
                    .Select(entry => ToOverviewEntry(entry))
                    .Where(entry => !string.IsNullOrWhiteSpace(entry.Mitarbeiter))
                    .OrderBy(entry => entry.Mitarbeiter, StringComparer.CurrentCultureIgnoreCase)
                    .ToList()
            };
            OverviewDays.Add(overviewDay);
        }

        var relevantPlans = _data.DailyPlans.Where(p => p.Date >= start && p.Date <= end && IsOverviewDayVisible(p.Date)).ToList();
        var grouped = relevantPlans.SelectMany(p => p.Entries).GroupBy(e => e.EmployeeId);
        foreach (var group in grouped.OrderBy(g => _data.Employees.FirstOrDefault(e => e.Id == g.Key)?.DisplayName ?? string.Empty, StringComparer.CurrentCultureIgnoreCase))
        {
            var employee = _data.Employees.FirstOrDefault(e => e.Id == group.Key);
            if (employee is null)
            {
                continue;
            }

            var fieldSummary = string.Join(", ", group
                .Where(e => !string.IsNullOrWhiteSpace(e.Einsatzfeld))
                .GroupBy(e => e.Einsatzfeld)
                .OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase)
                .Select(g => $"{g.Key} {g.Count()}x"));

            UsageSummaries.Add(new UsageSummary
            {
                Mitarbeiter = employee.DisplayName,
                EinsatzfeldHaeufigkeit = string.IsNullOrWhiteSpace(fieldSummary) ? "Keine Einträge" : fieldSummary,
                MoHaeufigkeit = group.Count(e => e.MoKennzeichen) + "x"
            });
        }

        StatusMessage = "Übersicht aktualisiert.";
    }

    /// <summary>
    /// Weekdays always show; Saturday and Sunday follow their toggles, which start off.
    /// </summary>
    private bool IsOverviewDayVisible(DateOnly date)
    {
        return date.DayOfWeek switch
        {
            DayOfWeek.Saturday => ShowSaturdayInOverview,
            DayOfWeek.Sunday => ShowSundayInOverview,
            _ => true
        };
    }

    /// <summary>
    /// An unknown employee gives an empty name, which BuildOverview uses to drop the entry.
    /// </summary>
    private OverviewEntry ToOverviewEntry(DailyPlanEntry entry)
    {
        var employee = _data.Employees.FirstOrDefault(e => e.Id == entry.EmployeeId);
        return new OverviewEntry
        {
            Mitarbeiter = employee?.DisplayName ?? string.Empty,
            Einsatzfeld = entry.Einsatzfeld,
            Arbeitsplatz = entry.Arbeitsplatz,
            Mo = entry.MoKennzeichen ? "Ja" : "Nein",
            Aufgabe1 = entry.Aufgabe1,
            Aufgabe2 = entry.Aufgabe2,
            Anmerkung = entry.Anmerkung
        };
    }

    /// <summary>
    /// Shows 28 days starting today, without Saturday and Sunday unless ShowWeekends is on. Rows
    /// cover active employees, plannable or not. Each cell starts from GetPresence, so unstored
    /// days show the default.
    /// </summary>
    private void LoadAttendance()
    {
        AttendanceRows.Clear();
        var today = DateOnly.FromDateTime(DateTime.Today);
        var dates = Enumerable.Range(0, 28)
            .Select(today.AddDays)
            .Where(d => ShowWeekends || (d.DayOfWeek != DayOfWeek.Saturday && d.DayOfWeek != DayOfWeek.Sunday))
            .ToList();

        foreach (var employee in _data.Employees.Where(e => e.IsActive).OrderBy(e => e.DisplayName, StringComparer.CurrentCultureIgnoreCase))
        {
            AttendanceRows.Add(new AttendanceEmployeeRow
            {
                EmployeeId = employee.Id,
                Mitarbeiter = employee.DisplayName,
                Days = dates.Select(day =>
                {
                    var (isPresent, status, note) = GetPresence(employee.Id, day);
                    return new AttendanceDayCell
                    {
                        Date = day,
                        IsPresent = isPresent,
                        Status = status,
                        Note = note
                    };
                }).ToList()
            });
        }
    }

    /// <summary>
    /// Works on the cells that LoadAttendance built: the stored presence of each shown cell is
    /// deleted, so hidden weekends keep theirs, then a record is written for each cell that differs
    /// from the default or has status or note text. With the default set to present, an absent cell
    /// without text is stored and a present cell without text is not. LoadDay then refreshes
    /// presence on the planning page.
    /// </summary>
    private void SaveAttendance()
    {
        var shownDays = AttendanceRows.SelectMany(r => r.Days.Select(d => (r.EmployeeId, d.Date))).ToHashSet();

        _data.Presences.RemoveAll(p => shownDays.Contains((p.EmployeeId, p.Date)));

        foreach (var row in AttendanceRows)
        {
            foreach (var day in row.Days)
            {
                var differsFromDefault = day.IsPresent != _data.DefaultPresentWhenMissing;
                var hasText = !string.IsNullOrWhiteSpace(day.Status) || !string.IsNullOrWhiteSpace(day.Note);
                if (differsFromDefault || hasText)
                {
                    _data.Presences.Add(new EmployeePresence
                    {
                        EmployeeId = row.EmployeeId,
                        Date = day.Date,
                        IsPresent = day.IsPresent,
                        Status = day.Status.Trim(),
                        Note = day.Note.Trim()
                    });
                }
            }
        }

        SaveData("Anwesenheit gespeichert.");
        LoadDay();
    }

    /// <summary>
    /// The first matching record wins; without one, the employee gets the current default and empty
    /// texts.
    /// </summary>
    private (bool IsPresent, string Status, string Note) GetPresence(Guid employeeId, DateOnly date)
    {
        var presence = _data.Presences.FirstOrDefault(p => p.EmployeeId == employeeId && p.Date == date);
        if (presence is not null)
        {
            return (presence.IsPresent, presence.Status, presence.Note);
        }

        return (_data.DefaultPresentWhenMissing, string.Empty, string.Empty);
    }

    /// <summary>
    /// Joins the non-blank parts with a comma: ("Urlaub", "") gives "Urlaub", and two blanks give
    /// an empty string.
    /// </summary>
    private static string CombinePresenceText(string status, string note)
    {
        return string.Join(", ", new[] { status, note }.Where(part => !string.IsNullOrWhiteSpace(part)));
    }

    /// <summary>
    /// Only writes a file; _data does not change.
    /// </summary>
    private void ExportOptions()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "JSON-Datei (*.json)|*.json",
            FileName = $"dropdown_backup_{DateTime.Now:yyyyMMdd_HHmmss}.json"
        };
        if (dialog.ShowDialog() == true)
        {
            _dataService.ExportDropdownBackup(_data, dialog.FileName);
            StatusMessage = "Dropdown-Backup exportiert.";
        }
    }

    /// <summary>
    /// The service receives the current data object and returns the number of imported values.
    /// After success the data is saved and the option lists reloaded; any exception only sets the
    /// status text, and SaveData is skipped.
    /// </summary>
    private void ImportOptions()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "JSON-Datei (*.json)|*.json"
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            var count = _dataService.ImportDropdownBackup(_data, dialog.FileName);
            SaveData($"{count} Dropdown-Werte importiert.");
            LoadOptions();
        }
        catch (Exception ex)
        {
            StatusMessage = "Import fehlgeschlagen: " + ex.Message;
        }
    }

    private void ExportFullBackup()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "JSON-Datei (*.json)|*.json",
            FileName = $"kapplan_komplett_backup_{DateTime.Now:yyyyMMdd_HHmmss}.json"
        };
        if (dialog.ShowDialog() == true)
        {
            _dataService.ExportFullBackup(_data, dialog.FileName);
            StatusMessage = "Komplett-Backup exportiert.";
        }
    }

    /// <summary>
    /// Confirmation is asked after a file is chosen. _data is reassigned only when ImportFullBackup
    /// returns, so an exception leaves the current data in place. On success the data is sorted,
    /// saved and every view rebuilt.
    /// </summary>
    private void ImportFullBackup()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "JSON-Datei (*.json)|*.json"
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var result = System.Windows.MessageBox.Show("Komplett-Backup importieren? Die aktuellen Daten werden dadurch ersetzt.", "Komplett-Backup importieren", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning);
        if (result != System.Windows.MessageBoxResult.Yes)
        {
            StatusMessage = "Import abgebrochen.";
            return;
        }

        try
        {
            _data = _dataService.ImportFullBackup(dialog.FileName);
            SortEmployeesData();
            SaveData("Komplett-Backup importiert.");
            LoadEmployees();
            LoadOptions();
            LoadDay();
            RefreshExport();
            BuildOverviewFromAnchor(_overviewDaysBefore, _overviewDaysAfter);
            LoadAttendance();
        }
        catch (Exception ex)
        {
            StatusMessage = "Import fehlgeschlagen: " + ex.Message;
        }
    }
    /// <summary>
    /// Writes the complete data object on every call; callers reload their own views afterwards.
    /// </summary>
    private void SaveData(string message)
    {
        _dataService.Save(_data);
        StatusMessage = message;
        OnPropertyChanged(nameof(EmployeeCountText));
    }

    /// <summary>
    /// Gives each row one entry per current custom field, filling missing ones with empty strings
    /// so every field has a value to bind to. Values of fields that are no longer defined are left
    /// out, and the result uses the default case-sensitive comparer.
    /// </summary>
    private Dictionary<string, string> BuildCustomFieldValues(Dictionary<string, string>? source)
    {
        var result = new Dictionary<string, string>();
        foreach (var field in CustomPlanningFields)
        {
            result[field.Key] = source is not null && source.TryGetValue(field.Key, out var value) ? value : string.Empty;
        }
        return result;
    }

    /// <summary>
    /// Keeps only non-blank values of currently defined custom keys, trimmed: with fields raum and
    /// etage, {raum: " 3 ", etage: "", alt: "x"} is saved as {raum: "3"}. Key matching ignores
    /// case.
    /// </summary>
    private Dictionary<string, string> BuildSavedCustomFields(Dictionary<string, string> source)
    {
        var validKeys = CustomPlanningFields.Select(field => field.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return source
            .Where(pair => validKeys.Contains(pair.Key) && !string.IsNullOrWhiteSpace(pair.Value))
            .ToDictionary(pair => pair.Key, pair => pair.Value.Trim(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// These four keys have their own properties on plan entries, so CustomPlanningFields leaves
    /// them out.
    /// </summary>
    private static bool IsBuiltInPlanningField(string key)
    {
        return key.Equals(PlanningFieldDefinitions.Einsatzfeld, StringComparison.OrdinalIgnoreCase)
            || key.Equals(PlanningFieldDefinitions.Arbeitsplatz, StringComparison.OrdinalIgnoreCase)
            || key.Equals(PlanningFieldDefinitions.Aufgabe1, StringComparison.OrdinalIgnoreCase)
            || key.Equals(PlanningFieldDefinitions.Aufgabe2, StringComparison.OrdinalIgnoreCase);
    }
}

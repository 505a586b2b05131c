/*
 * Runs the jobs of the start, the side menu, attendance, daily planning, export, overview,
 * employee management and the action bar through MainWindowViewModel, as the window calls it.
 */
using PrineRa.ToolShell.ViewModels;

namespace Kapplan.Tests;

/// <summary>
/// Drives MainWindowViewModel through the properties and commands the window binds, one page at a
/// time. Each test starts without a data file, so the constructor seeds three sample employees and
/// the default fields. A save is checked by building a second view model, which reads the same data
/// file. Dates are pinned to Wednesday, 16 December 2026, so counts that depend on weekdays stay
/// the same.
/// </summary>
public sealed class PagesTests : TestData
{
    private static readonly DateTime Wednesday = new(2026, 12, 16);

    [Fact]
    public void FirstStartSeedsTheDataFileAndOpensAttendance()
    {
        var viewModel = new MainWindowViewModel();

        // Page 5 is attendance, the page shown at start.
        Assert.Equal(5, viewModel.SelectedPageIndex);
        Assert.Equal(Path.Combine(DataFolder, "kapplan-data.json"), viewModel.DataPath);
        Assert.True(File.Exists(viewModel.DataPath));
        Assert.Equal(["Muster MA 1", "Muster MA 2", "Muster MA 3"], viewModel.Employees.Select(e => e.DisplayName));
        Assert.Equal(["einsatzfeld", "arbeitsplatz", "aufgabe1", "aufgabe2"], viewModel.OptionFieldChoices.Select(c => c.Key));
        Assert.Equal(["Archiv", "Post", "Telefon", "Empfang"], viewModel.EinsatzfeldOptions);
        // All four seeded fields are built in, so there is no extra planning column.
        Assert.Empty(viewModel.CustomPlanningFields);
    }

    [Fact]
    public void FirstStartCopiesTheLegacyFileOnce()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(LegacyFile)!);
        File.WriteAllText(LegacyFile, """{ "Employees": [ { "DisplayName": "Alt" } ] }""");
        var viewModel = new MainWindowViewModel();
        // This is rewritten after the first start, but later starts read the data file that now
        // exists, so the change never shows.
        File.WriteAllText(LegacyFile, """{ "Employees": [ { "DisplayName": "Später" } ] }""");

        Assert.Equal(["Alt"], viewModel.Employees.Select(e => e.DisplayName));
        // The legacy file holds no fields, yet the four default fields are seeded into the copy.
        Assert.Equal(4, viewModel.OptionFieldChoices.Count);
        Assert.Equal(["Alt"], new MainWindowViewModel().Employees.Select(e => e.DisplayName));
    }

    [Fact]
    public void NavigateOpensThePageOfTheTitleAndIgnoresTheSeparator()
    {
        var viewModel = new MainWindowViewModel();
        var settings = viewModel.NavigationItems.Single(item => item.Title == "Einstellungen");

        viewModel.NavigateCommand.Execute(settings);
        // The separator entry is ignored: the page stays at 1 and only the settings entry is
        // marked selected.
        viewModel.NavigateCommand.Execute(viewModel.NavigationItems.Single(item => item.IsSeparator));

        Assert.Equal(1, viewModel.SelectedPageIndex);
        Assert.Equal("Einstellungen geöffnet", viewModel.StatusMessage);
        Assert.Equal([settings], viewModel.NavigationItems.Where(item => item.IsSelected));
    }

    [Fact]
    public void SavedAttendanceIsReloadedAndShownInPlanning()
    {
        var viewModel = new MainWindowViewModel();
        Assert.Equal(["Muster MA 1", "Muster MA 2", "Muster MA 3"], viewModel.AttendanceRows.Select(r => r.Mitarbeiter));
        // Each row covers 28 days while weekends are shown.
        Assert.All(viewModel.AttendanceRows, row => Assert.Equal(28, row.Days.Count));
        var firstRow = viewModel.AttendanceRows[0].Days;
        firstRow[0].IsPresent = false;
        // The surrounding spaces are trimmed on save, as the check below shows.
        firstRow[0].Status = " Urlaub ";
        firstRow[1].Note = "Homeoffice";

        viewModel.SaveAttendanceCommand.Execute(null);
        var reloaded = new MainWindowViewModel();
        // Flipping the default after loading rebuilds the rows, so days with nothing stored read
        // as absent.
        reloaded.DefaultPresentWhenMissing = false;

        var days = reloaded.AttendanceRows[0].Days;
        Assert.Equal((false, "Urlaub"), (days[0].IsPresent, days[0].Status));
        // A present day with text is stored, so it stays present when the default flips; a day
        // without anything stored follows the default.
        Assert.Equal((true, "Homeoffice"), (days[1].IsPresent, days[1].Note));
        Assert.False(days[2].IsPresent);
        Assert.Equal("Nicht anwesend: Urlaub", reloaded.DailyEntries.Single(e => e.Mitarbeiter == "Muster MA 1").AnwesenheitHinweis);
        // The same stored status feeds the hint in the planning grid and the presence text in the
        // employee list, each in its own wording.
        Assert.Equal("nicht da: Urlaub", reloaded.AvailableEmployees[0].PresenceText);
    }

    [Fact]
    public void SavingAttendanceWithWeekendsHiddenKeepsTheWeekendEntries()
    {
        var viewModel = new MainWindowViewModel();
        viewModel.AttendanceRows[0].Days.First(d => d.Date.DayOfWeek == DayOfWeek.Saturday).IsPresent = false;
        viewModel.SaveAttendanceCommand.Execute(null);

        viewModel.ShowWeekends = false;
        // Saving while weekends are hidden must not drop the stored Saturday entry, which comes
        // back once weekends are shown again.
        viewModel.SaveAttendanceCommand.Execute(null);
        viewModel.ShowWeekends = true;

        Assert.False(viewModel.AttendanceRows[0].Days.First(d => d.Date.DayOfWeek == DayOfWeek.Saturday).IsPresent);
    }

    [Fact]
    public void DayPlanFollowsTheTickedEmployeesAndIsSavedAndReloaded()
    {
        var viewModel = new MainWindowViewModel { SelectedDate = Wednesday };
        Assert.Equal(3, viewModel.DailyEntries.Count);
        viewModel.AvailableEmployees.Single(e => e.DisplayName == "Muster MA 3").IsSelected = false;
        // Removing a row also unticks its employee, as the next check shows, just as unticking
        // Muster MA 3 removed his row.
        viewModel.RemoveEntryCommand.Execute(viewModel.DailyEntries.Single(e => e.Mitarbeiter == "Muster MA 2"));
        var row = Assert.Single(viewModel.DailyEntries);
        Assert.Equal([true, false, false], viewModel.AvailableEmployees.Select(e => e.IsSelected));
        // Einsatzfeld is trimmed on save, so " Post " reloads as Post.
        row.Einsatzfeld = " Post ";
        row.Aufgabe2 = "Springer";
        row.MoKennzeichen = true;

        viewModel.SaveDayCommand.Execute(null);
        viewModel.DailyEntries[0].Einsatzfeld = "ungespeichert";
        // Loading the day discards the unsaved edit and reads the saved plan again.
        viewModel.LoadDayCommand.Execute(null);

        var saved = Assert.Single(viewModel.DailyEntries);
        Assert.Equal(("Muster MA 1", "Post", "Springer", true), (saved.Mitarbeiter, saved.Einsatzfeld, saved.Aufgabe2, saved.MoKennzeichen));
        var reloaded = new MainWindowViewModel { SelectedDate = Wednesday };
        // In a new view model the ticks follow the saved plan. Ticking Muster MA 2 again appends a
        // row for him.
        Assert.Equal([true, false, false], reloaded.AvailableEmployees.Select(e => e.IsSelected));
        reloaded.AvailableEmployees[1].IsSelected = true;
        Assert.Equal(["Muster MA 1", "Muster MA 2"], reloaded.DailyEntries.Select(e => e.Mitarbeiter));
    }

    [Fact]
    public void SaveDayRefusesAnAbsentEmployeeOnlyWhilePreventAbsentPlanningIsOn()
    {
        var viewModel = new MainWindowViewModel();
        viewModel.AttendanceRows[0].Days[0].IsPresent = false;
        viewModel.SaveAttendanceCommand.Execute(null);
        // With the switch on, the absence just saved for Muster MA 1 makes the save of the day
        // refuse.
        viewModel.PreventAbsentPlanning = true;

        viewModel.SaveDayCommand.Execute(null);
        Assert.Equal("Speichern abgebrochen: Nicht anwesende Mitarbeiter sind eingeplant.", viewModel.StatusMessage);
        // No export rows means nothing was stored. Once the switch is off, the same save goes
        // through.
        Assert.Empty(viewModel.ExportRows);

        viewModel.PreventAbsentPlanning = false;
        viewModel.SaveDayCommand.Execute(null);
        Assert.Equal(3, viewModel.ExportRows.Count);
    }

    [Fact]
    public void ExportShowsTheSavedPlanOfTheSelectedDate()
    {
        var viewModel = new MainWindowViewModel { SelectedDate = Wednesday };
        viewModel.DailyEntries[1].Arbeitsplatz = "Platz 2";
        viewModel.DailyEntries[1].MoKennzeichen = true;
        viewModel.SaveDayCommand.Execute(null);
        // This is changed after saving, so the export below must show the saved Platz 2, not this
        // value.
        viewModel.DailyEntries[1].Arbeitsplatz = "ungespeichert";

        viewModel.RefreshExportCommand.Execute(null);

        var row = viewModel.ExportRows[1];
        // The Mo flag is exported as Ja or Nein.
        Assert.Equal(("Muster MA 2", "Platz 2", "Ja", "Nein"), (row.Mitarbeiter, row.Arbeitsplatz, row.Mo, viewModel.ExportRows[0].Mo));
        viewModel.SelectedDate = Wednesday.AddDays(1);
        // Changing the selected date refreshes the export, and the next day has no saved plan.
        Assert.Empty(viewModel.ExportRows);
    }

    [Fact]
    public void OverviewListsPlansInTheChosenRangeAndCountsUsage()
    {
        var viewModel = new MainWindowViewModel();
        foreach (var date in new[] { Wednesday, Wednesday.AddDays(1) })
        {
            viewModel.SelectedDate = date;
            viewModel.DailyEntries[0].Einsatzfeld = "Post";
            viewModel.DailyEntries[0].MoKennzeichen = date == Wednesday;
            viewModel.SaveDayCommand.Execute(null);
        }
        viewModel.OverviewAnchorDate = Wednesday;
        viewModel.RefreshOverviewCommand.Execute(null);

        // 9 to 23 December without two weekends.
        Assert.Equal(11, viewModel.OverviewDays.Count);
        var day = viewModel.OverviewDays.Single(d => d.Date == DateOnly.FromDateTime(Wednesday));
        Assert.Equal(["Muster MA 1", "Muster MA 2", "Muster MA 3"], day.Entries.Select(e => e.Mitarbeiter));
        var usage = viewModel.UsageSummaries[0];
        // Usage is counted over the range: Post twice for the two saved days, and Mo once, for
        // Wednesday only.
        Assert.Equal(("Muster MA 1", "Post 2x", "1x"), (usage.Mitarbeiter, usage.EinsatzfeldHaeufigkeit, usage.MoHaeufigkeit));
        // Muster MA 2 has plans but no Einsatzfeld in them, so no count is shown.
        Assert.Equal("Keine Einträge", viewModel.UsageSummaries[1].EinsatzfeldHaeufigkeit);

        viewModel.RefreshFourWeeksPastCommand.Execute(null);
        viewModel.ShowSaturdayInOverview = true;
        // The days now end on Wednesday, with Saturdays shown and Sundays still left out.
        Assert.Equal(24, viewModel.OverviewDays.Count);
        Assert.Equal(DateOnly.FromDateTime(Wednesday), viewModel.OverviewDays[^1].Date);
        // Of the two saved days, only Wednesday falls in this range.
        Assert.Equal("Post 1x", viewModel.UsageSummaries[0].EinsatzfeldHaeufigkeit);
        viewModel.RefreshFourWeeksFutureCommand.Execute(null);
        // The future range starts at the anchor date instead.
        Assert.Equal(DateOnly.FromDateTime(Wednesday), viewModel.OverviewDays[0].Date);
    }

    [Fact]
    public void EmployeesAreAddedAndEditedAndNeedADisplayName()
    {
        var viewModel = new MainWindowViewModel();
        viewModel.EmployeeEditor.DisplayName = "Anna";
        viewModel.SaveEmployeeCommand.Execute(null);
        viewModel.NewEmployeeCommand.Execute(null);
        viewModel.SaveEmployeeCommand.Execute(null);
        // The blank editor left by NewEmployee is refused.
        Assert.Equal("Anzeigename oder Kürzel ist ein Pflichtfeld.", viewModel.StatusMessage);

        viewModel.EditEmployeeCommand.Execute(viewModel.Employees.Single(e => e.DisplayName == "Muster MA 2"));
        viewModel.EmployeeEditor.DisplayName = "Berta";
        viewModel.EmployeeEditor.IsPlannable = false;
        viewModel.SaveEmployeeCommand.Execute(null);

        var reloaded = new MainWindowViewModel();
        // Employees are listed by name, so the renamed Berta moves ahead of the samples.
        Assert.Equal(["Anna", "Berta", "Muster MA 1", "Muster MA 3"], reloaded.Employees.Select(e => e.DisplayName));
        Assert.Equal("4 aktive Mitarbeiter, 3 planbar", reloaded.EmployeeCountText);
        // Berta is active but not plannable, so she counts as active and is left out of the
        // planning list.
        Assert.Equal(["Anna", "Muster MA 1", "Muster MA 3"], reloaded.AvailableEmployees.Select(e => e.DisplayName));
        // Selecting an employee loads a copy of it into the editor.
        reloaded.SelectedEmployee = reloaded.Employees[1];
        Assert.Equal(("Berta", false), (reloaded.EmployeeEditor.DisplayName, reloaded.EmployeeEditor.IsPlannable));
    }

    [Fact]
    public void ActionButtonsRunTheirCommandsFromAnyPage()
    {
        var viewModel = new MainWindowViewModel { SelectedDate = Wednesday };
        viewModel.NavigateCommand.Execute(viewModel.NavigationItems.Single(item => item.Title == "Über"));

        Assert.Same(viewModel.SaveHtmlExportCommand, viewModel.ActionButtons[3].Command);
        // The buttons are run from the Über page, and the page index is still 6 afterwards, so a
        // button runs its command without changing the page.
        viewModel.ActionButtons[1].Command.Execute(null);
        Assert.Equal(3, viewModel.ExportRows.Count);
        viewModel.ActionButtons[2].Command.Execute(null);
        Assert.Equal("Tagesplan-Export aktualisiert.", viewModel.StatusMessage);
        Assert.Equal(6, viewModel.SelectedPageIndex);
    }
}

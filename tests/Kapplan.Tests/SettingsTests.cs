/*
 * Runs the jobs of the Einstellungen page through MainWindowViewModel: dropdown values, field
 * types and the switches that are saved at once.
 */
using PrineRa.ToolShell.ViewModels;

namespace Kapplan.Tests;

/// <summary>
/// Drives the Einstellungen page through MainWindowViewModel: editing the dropdown values of one
/// field, editing the field types and setting the switches. Edits stay in the editor rows until a
/// save command runs. Each test checks the stored result by building a second view model or by
/// reading the lists that the save rebuilds.
/// </summary>
public sealed class SettingsTests : TestData
{
    [Fact]
    public void DropdownValuesAreEditedPerFieldAndSaved()
    {
        var viewModel = new MainWindowViewModel { SelectedOptionField = "arbeitsplatz" };
        Assert.Equal("Platz / Arbeitsplatz", viewModel.SelectedOptionFieldLabel);
        Assert.Equal(["Platz 1", "Platz 2", "Platz 3"], viewModel.OptionRows.Select(r => r.Value));

        // Traced from Platz 1, 2, 3: moving Platz 3 up gives 1, 3, 2. Moving the last row down and
        // the first row up change nothing. Removing Platz 1 then leaves 3, 2.
        viewModel.MoveOptionUpCommand.Execute(viewModel.OptionRows[2]);
        viewModel.MoveOptionDownCommand.Execute(viewModel.OptionRows[2]);
        viewModel.MoveOptionUpCommand.Execute(viewModel.OptionRows[0]);
        viewModel.RemoveOptionCommand.Execute(viewModel.OptionRows[0]);
        viewModel.AddOptionCommand.Execute(null);
        viewModel.OptionRows[^1].Value = " platz 3 ";
        viewModel.AddOptionCommand.Execute(null);
        viewModel.OptionRows[^1].Value = "Büro";
        viewModel.AddOptionCommand.Execute(null);
        // On save the values are trimmed, the blank last row is dropped, and " platz 3 " is
        // dropped as a repeat of Platz 3 ignoring case.
        viewModel.SaveOptionsCommand.Execute(null);

        Assert.Equal(["Platz 3", "Platz 2", "Büro"], viewModel.ArbeitsplatzOptions);
        Assert.Equal(["Platz 3", "Platz 2", "Büro"], new MainWindowViewModel().ArbeitsplatzOptions);
    }

    [Fact]
    public void RemovingTheLastOptionRowLeavesOneBlankRow()
    {
        var viewModel = new MainWindowViewModel { SelectedOptionField = "aufgabe1" };
        foreach (var row in viewModel.OptionRows.ToList())
        {
            viewModel.RemoveOptionCommand.Execute(row);
        }

        // The editor never ends up with no rows: one blank row stays.
        Assert.Equal([string.Empty], viewModel.OptionRows.Select(r => r.Value));
    }

    [Fact]
    public void NewFieldTypeBecomesAPlanningColumnAndRemovedTypesLoseTheirOptions()
    {
        var viewModel = new MainWindowViewModel { SelectedOptionField = "aufgabe2" };
        viewModel.AddFieldTypeCommand.Execute(null);
        // On save the new row's key is built from this label, giving raum2.
        viewModel.FieldRows[^1].Label = "Raum 2";
        viewModel.RemoveFieldTypeCommand.Execute(viewModel.FieldRows.Single(r => r.Key == "aufgabe2"));
        viewModel.SaveFieldTypesCommand.Execute(null);

        Assert.Equal(["einsatzfeld", "arbeitsplatz", "aufgabe1", "raum2"], viewModel.FieldRows.Select(r => r.Key));
        Assert.Equal("raum2", Assert.Single(viewModel.CustomPlanningFields).Key);
        // aufgabe2 was the selected option field, so the selection falls back to einsatzfeld, and
        // the options of aufgabe2 are gone.
        Assert.Equal("einsatzfeld", viewModel.SelectedOptionField);
        Assert.Empty(viewModel.Aufgabe2Options);
        // Every planning row gets an empty value for the new key.
        Assert.All(viewModel.DailyEntries, entry => Assert.Equal(string.Empty, entry.CustomFields["raum2"]));

        viewModel.SelectedOptionField = "raum2";
        viewModel.OptionRows[0].Value = "R1";
        viewModel.SaveOptionsCommand.Execute(null);
        viewModel.DailyEntries[0].CustomFields["raum2"] = " R1 ";
        viewModel.SaveDayCommand.Execute(null);

        var reloaded = new MainWindowViewModel();
        // The key is matched ignoring case, and the saved value was trimmed.
        Assert.Equal(["R1"], reloaded.GetOptionsForField("RAUM2"));
        Assert.Equal("R1", reloaded.DailyEntries[0].CustomFields["raum2"]);
        Assert.Equal(string.Empty, reloaded.DailyEntries[1].CustomFields["raum2"]);
    }

    [Fact]
    public void FieldTypesNeedAtLeastOneLabelAndRepeatedLabelsGetNoKey()
    {
        var viewModel = new MainWindowViewModel();
        foreach (var row in viewModel.FieldRows)
        {
            row.Label = " ";
        }
        // With every label blank the save is refused, and the rows are reset to the stored labels.
        viewModel.SaveFieldTypesCommand.Execute(null);
        Assert.Equal("Mindestens ein Feldtyp ist erforderlich.", viewModel.StatusMessage);
        Assert.Equal("Einsatzfeld", viewModel.FieldRows[0].Label);

        viewModel.AddFieldTypeCommand.Execute(null);
        // This label adds no key of its own, as the result below shows.
        viewModel.FieldRows[^1].Label = "aufgabe 1";
        viewModel.AddFieldTypeCommand.Execute(null);
        // ö becomes oe, ß becomes ss, and the spaces and the slash are dropped, giving groessetyp.
        // The hyphenated label builds the same key, so it gets the suffix 2.
        viewModel.FieldRows[^1].Label = "Größe / Typ";
        viewModel.AddFieldTypeCommand.Execute(null);
        viewModel.FieldRows[^1].Label = "Größe-Typ";
        viewModel.SaveFieldTypesCommand.Execute(null);
        Assert.Equal(["einsatzfeld", "arbeitsplatz", "aufgabe1", "aufgabe2", "groessetyp", "groessetyp2"], viewModel.FieldRows.Select(r => r.Key));
    }

    [Fact]
    public void SwitchesAreSavedAtOnceAndRebuildAttendanceAndPlanning()
    {
        // Each switch is saved as soon as it is set, with no save command, and the attendance and
        // planning lists are rebuilt at once.
        var viewModel = new MainWindowViewModel
        {
            PreventAbsentPlanning = true,
            ShowWeekends = false,
            DefaultPresentWhenMissing = false
        };

        // Any 28 days hold four weekends.
        Assert.Equal(20, viewModel.AttendanceRows[0].Days.Count);
        Assert.All(viewModel.AttendanceRows.SelectMany(row => row.Days), day => Assert.False(day.IsPresent || day.Date.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday));
        Assert.All(viewModel.AvailableEmployees, employee => Assert.False(employee.IsPresent));
        var reloaded = new MainWindowViewModel();
        Assert.Equal((true, false, false), (reloaded.PreventAbsentPlanning, reloaded.ShowWeekends, reloaded.DefaultPresentWhenMissing));
    }
}

/*
 * The main window. Its DataContext is a new MainWindowViewModel; the code here only adds one
 * planning column per custom field type, since their number is known at run time alone, and opens
 * the links of the Über page in the system's browser and mail program.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Navigation;
using PrineRa.ToolShell.ViewModels;

namespace PrineRa.ToolShell;

public partial class MainWindow : Window
{
    private readonly MainWindowViewModel _viewModel = new();
    private readonly List<DataGridColumn> _customColumns = [];

    public MainWindow()
    {
        InitializeComponent();
        DataContext = _viewModel;
        _viewModel.PropertyChanged += ViewModelPropertyChanged;
        BuildCustomColumns();
    }

    private void ViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainWindowViewModel.CustomPlanningFields))
        {
            BuildCustomColumns();
        }
    }

    /// <summary>
    /// Replaces the custom columns, placed before Anmerkung, with an editable dropdown per field
    /// bound to the row's CustomFields value of that key.
    /// </summary>
    private void BuildCustomColumns()
    {
        foreach (var column in _customColumns)
        {
            DailyEntriesGrid.Columns.Remove(column);
        }
        _customColumns.Clear();

        var index = DailyEntriesGrid.Columns.IndexOf(AnmerkungColumn);
        foreach (var field in _viewModel.CustomPlanningFields)
        {
            var comboBox = new FrameworkElementFactory(typeof(ComboBox));
            comboBox.SetValue(ComboBox.IsEditableProperty, true);
            comboBox.SetValue(ItemsControl.ItemsSourceProperty, _viewModel.GetOptionsForField(field.Key));
            comboBox.SetBinding(ComboBox.TextProperty, new Binding($"CustomFields[{field.Key}]") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            var column = new DataGridTemplateColumn { Header = field.Label, CellTemplate = new DataTemplate { VisualTree = comboBox } };
            DailyEntriesGrid.Columns.Insert(index++, column);
            _customColumns.Add(column);
        }
    }

    private void OpenLink(object sender, RequestNavigateEventArgs e)
    {
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }
}

/*
 * The application class; App.xaml opens MainWindow at start.
 */
using System.Windows;

namespace PrineRa.ToolShell;

public partial class App : Application
{
}

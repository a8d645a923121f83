/*
 * The launcher's start: App.xaml opens MainWindow through StartupUri.
 */
using System.Windows;

namespace DOM2Launcher
{
    public partial class App : Application
    {
    }
}

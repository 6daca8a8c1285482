using System.Windows;

namespace WPF_Valnolor;

/// <summary>
/// The program's start: App.xaml opens the LoginWindow.
/// </summary>
public partial class App : Application
{
}

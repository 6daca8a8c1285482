/*
 * Makes the control act as a custom window title bar. Dragging it moves the host window, and its
 * buttons minimize the window, toggle maximize, and close it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WPF_Valnolor.View.Componnents
{
    /// <summary>
    /// CustomTittelbar.xaml etkileşim mantığı
    /// </summary>
    public partial class CustomTittelbar : UserControl
    {
        public CustomTittelbar()
        {
            InitializeComponent();

            this.MouseLeftButtonDown += (s, e) =>
            {
                // DragMove is called only while the left button is held, because WPF allows it
                // only when the primary button is pressed.
                if (e.ButtonState == MouseButtonState.Pressed)
                {
                    Window window = Window.GetWindow(this);
                    window?.DragMove();
                }
            };
        }
        private void Maximize_Click(object sender, RoutedEventArgs e)
        {
            Window window = Window.GetWindow(this);
            window.WindowState = window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        private async void Close_Click(object sender, RoutedEventArgs e)
        {
            // The end-of-connection report to the monitoring server is awaited first, so the
            // window stays open until that call completes.
            await MainWindow.PostEndConnectionToMonitoringServer();
            Window window = Window.GetWindow(this);
            window?.Close();
        }

        private void Minimize_Click(object sender, RoutedEventArgs e)
        {
            Window window = Window.GetWindow(this);
            window.WindowState = WindowState.Minimized;
        }
    }
}

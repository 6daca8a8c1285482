/*
 * A small dialog that closes through DialogResult: the close icon returns false, and the activate
 * button returns true and opens the browser.
 */
using System.Windows;
using System.Windows.Input;
using WPF_Valnolor.Utils;

namespace WPF_Valnolor.View.Pages;

public partial class AccountListModal : Window
{
    public AccountListModal()
    {
        InitializeComponent();
    }

    private void CloseIcon_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        DialogResult = false;
    }

    private void btn_active_Clicked(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
		WpfUtils.OpenBrowser();
    }
}

/*
 * A login window that, on load, stops stray WiresockConnect processes, checks the app version
 * against the server, fetches the expected WireSock version and tries an automatic login from
 * saved settings. Submitting the form first requires WireSock to be installed and, when the server
 * version is known, to match it; otherwise the user is sent to download and start the installer. A
 * successful login through MyRepository stores the credentials according to the remember checkbox,
 * opens MainWindow and closes this window. ServerWireSockVersion is the state shared between the
 * load sequence and the submit path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Maui_Valnolor_Windows.Models;
using Maui_Valnolor_Windows.Models.ReturnModel;
using WPF_Valnolor.Models;
using WPF_Valnolor.Repository.Main;
using WPF_Valnolor.Utils;

namespace WPF_Valnolor.View.Pages;

public partial class LoginWindow : Window
{
    /// <summary>
    /// Exit code of the silent installer run in InstallWireSockByApp; stays -1 until such a run
    /// finishes, and is static so every LoginWindow shares it.
    /// </summary>
    public static int InstallerExitCode = -1;

    /// <summary>
    /// -1 means the expected WireSock version is unknown, which makes LoginSubmit skip the version
    /// comparison.
    /// </summary>
    private int ServerWireSockVersion { get; set; } = -1;
    
    public LoginWindow()
    {
        try
        {
            InitializeComponent();
            DataContext = this;
            Loaded += LoginPage_Loaded;
            Unloaded += LoginPage_Unloaded;
        }
        catch (Exception)
        {
            MessageBox.Show("Error", "LoadPG exepetion", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    #region Actions

    /// <summary>
    /// The steps are awaited in order: the version check can shut the app down before any login is
    /// attempted, and ServerWireSockVersion stays -1 until FillServerWireSockVersion completes.
    /// </summary>
    private async void LoginPage_Loaded(object sender, RoutedEventArgs e)
    {
        KillWireSockProcesses();
        await CheckWireSockInstallation();
        await FillServerWireSockVersion();
        await CheckRememberMeStats();
    }

    private async Task CheckWireSockInstallation()
    {
        try
        {
            // Any exception here, including a parse failure or the rethrow from
            // GetValnolorVersionFromServer, lands in the empty catch and skips the update check.
            Version currentValnolorVersion = Version.Parse(GetAppVersion());
            var valnolorServerVersion = await GetValnolorVersionFromServer();
            // Stays 0.0 when the server returns nothing, so the current version is never lower and
            // no update is forced.
            Version latestValnolorVersion = new Version(0, 0);
            if (valnolorServerVersion != null)
            {
                latestValnolorVersion = Version.Parse(valnolorServerVersion.latest_version);
            }
            
            if (!WpfUtils.IsWireSockInstalled())
            {
                MessageBox.Show("WireScok is not installed!", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                if (currentValnolorVersion < latestValnolorVersion)
                {
                    MessageBox.Show("Update Now! A New Version is Available ", "Update Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                    WpfUtils.OpenBrowser();
                    App.Current.Shutdown();
                }
            }
        }
        catch (Exception)
        {
        }
    }

    private async Task<UpdateVersionModel> GetValnolorVersionFromServer()
    {
        try
        {
            var repo = new MyRepository();
            var api_response = await repo.GetServerValnolorVersion();
            
            if (api_response != null)
            {
                return api_response;
            }
        }
        catch (Exception)
        {
            throw;
        }

        return null;
    }

    private async Task FillServerWireSockVersion()
    {
        try
        {
            var api_ret = await CallWireSockMsiInfoApi();

            if (WpfUtils.IsWireSockInstalled())
            {
                // If the response or its Data is null, the chain yields null and the value falls
                // back to -1; otherwise version_code is stored as is, e.g. 12 stays 12.
                ServerWireSockVersion = string.IsNullOrEmpty(api_ret?.Data?.version_code.ToString()) ? -1 : api_ret.Data.version_code;
            }
        }
        catch (Exception)
        {
        }
    }

    public static async Task<ReturnModel<MsiFileApiModel>> CallWireSockMsiInfoApi()
    {
        var repo = new MyRepository();
        return await repo.GetWireScokMsiInfo("core");
    }

    public static async Task IsClientUseUpdatedVersionOfValnolorApp(int ForceUpdatedVersion)
    {
        try
        {
            var my_valnolor_version = int.Parse(GetAppVersion().Replace(".", ""));
        }
        catch (Exception)
        {
            
        }
    }

    public static string GetAppVersion()
    {
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        return version?.ToString() ?? "0.0.0";
    }

    private async Task InstallWireSockByApp()
    {
        try
        {
            var installerPath = Path.Combine(Path.GetTempPath(), "wiresock-installer.exe");
            await WpfUtils.GetWiresockInstaller(installerPath);
            // Runs the downloaded installer with /silent and blocks until it exits, so the exit
            // code and file deletion happen only after installation ends.
            var process = new Process { StartInfo = new ProcessStartInfo { FileName = installerPath, Arguments = "/silent", UseShellExecute = true } };
            process.Start();
            process.WaitForExit();
            InstallerExitCode = process.ExitCode;

            File.Delete(installerPath);
           
        }
        catch (Exception ex)
        {
            MessageBox.Show("Failed to start installer: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ForgetPassword_Click(object sender, MouseButtonEventArgs e)
    {
        WpfUtils.OpenBrowser();
    }

    private void LoginPage_Unloaded(object sender, RoutedEventArgs e)
    {
        progressBar.Value = 0;
    }

    private  async void btn_create_account_Clicked(object sender, EventArgs e)
    {
        WpfUtils.OpenBrowser();
      
    }
    private void btn_create_account_Clicked(object sender, RoutedEventArgs e)
    {
        WpfUtils.OpenBrowser();
    }

    private async void btn_login_Click(object sender, RoutedEventArgs e)
    {
        await LoginSubmit();
    }

    private async Task LoginSubmit()
    {
        var version = WpfUtils.GetWireSockInstalledVersion();
        Loadingbar.Visibility = Visibility.Visible;
        // Blocks login when WireSock is missing, or when a known server version differs from the
        // installed one. Example: installed 5 and server 6 prompts the install; server -1 skips
        // the comparison.
        if (!WpfUtils.IsWireSockInstalled() || (WpfUtils.IsWireSockInstalled() && ServerWireSockVersion != -1 && version != ServerWireSockVersion))
        {
            MessageBox.Show("Please install WireSock and then try again", "Alert", MessageBoxButton.OK, MessageBoxImage.Warning);
            await InstallWireSockByUser();
            
            Loadingbar.Visibility = Visibility.Hidden;
            // The installer was started without waiting, so this attempt ends here and the user
            // must submit again.
            KillWireSockProcesses();
            return;
        }

        // Disabled during the request so a second click cannot start another login; re-enabled at
        // the end whatever the result.
        btn_login.IsEnabled = false;
        
        // The bar runs from 0 to its maximum over three seconds, regardless of how long the
        // request takes.
        AnimateProgressBar(progressBar);
        var repo = new MyRepository();
        var result = await repo.UserLogin(new LoginModel
        {
            email = et_email.Text,
            password = et_password.Password
        });

        if (result == true)
        {
            SaveLoginInfoInPreferences();
            var mainPage = new MainWindow();
            mainPage.Show();
            this.Close();
        }
        Loadingbar.Visibility = Visibility.Hidden;
        // Passing null removes the running animation so the bar no longer shows the animated
        // value.
        progressBar.BeginAnimation(ProgressBar.ValueProperty, null);
        btn_login.IsEnabled = true;
    }

    private async Task InstallWireSockByUser()
    {
        try
        {
            var installerPath = Path.Combine(Path.GetTempPath(), "wiresock-installer.exe");
            await WpfUtils.GetWiresockInstaller(installerPath);
            var startInfo = new ProcessStartInfo { FileName = installerPath, UseShellExecute = true };
            // The handle is disposed at once; the installer keeps running on its own and this
            // method does not wait for it.
            Process.Start(startInfo)?.Dispose();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Failed to start installer: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

    }

    public static void KillWireSockProcesses()
    {
        try
        {
            // Stops every process with that name, not only ones this app started; an exception
            // from any of them ends the loop and is written to the console.
            foreach (Process process in Process.GetProcessesByName("WiresockConnect"))
            {
                process.Kill();
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error killing WireSock processes: " + ex.Message);
        }
    }

    private void AnimateProgressBar(ProgressBar bar)
    {
        DoubleAnimation animation = new DoubleAnimation()
        {
            From = 0,
            To = bar.Maximum,
            Duration = TimeSpan.FromSeconds(3)
        };
        bar.BeginAnimation(ProgressBar.ValueProperty, animation);

    }

    private void SaveLoginInfoInPreferences()
    {
        AppSettings.Set(Constants.UserNameKey, et_email.Text);

        // The email is always saved, the password only when remember is checked. When unchecked
        // only the flag changes, and CheckRememberMeStats reads the flag first, so a stored
        // password is not used while it is "false".
        if (cb_remmeber.IsChecked == true)
        {
            AppSettings.Set(Constants.PasswordKey, et_password.Password);
            AppSettings.Set(Constants.RemmberUserkey, "true");
        }
        else
        {
            AppSettings.Set(Constants.RemmberUserkey, "false");
        }
    }

    private async Task CheckRememberMeStats()
    {
        try
        {
            // Any value other than the exact string "true" shows the login form instead of logging
            // in.
            bool isRememberUserExist = AppSettings.Get<String>(Constants.RemmberUserkey) == "true";

            if (isRememberUserExist)
            {
                var email = AppSettings.Get<String>(Constants.UserNameKey);
                var password = AppSettings.Get<String>(Constants.PasswordKey);

                var repo = new MyRepository();
                var result = await repo.UserLogin(new LoginModel { email = email, password = password });

                if (result == true)
                {
                    var mainPage = new MainWindow();
                    mainPage.Show();
                    this.Close();
                    layout_main.Visibility = Visibility.Hidden;
                }
            }
            else
            {
                cb_remmeber.IsChecked = false;
                layout_main.Visibility = Visibility.Visible;
            }

        }
        catch (Exception ex)
        {
            MessageBox.Show("Error: " + ex.Message);
        }
    }
    #endregion
}

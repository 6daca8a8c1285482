/*
 * Runs the app's main window, which lists games, filtered by the search box, and lists the
 * selected game's servers. It fetches a server's base64 tunnel config and writes it as a .conf
 * file, adding the game's package names as AllowedApps, then passes that file to wiresockManager
 * to connect. clickedGame, clickedServer, SelectedGameModel, SelectedBase64Config and ConfFilePath
 * carry choices from the tap handlers to the Connect handler. A monitoring record is started after
 * a connection succeeds. Its id is kept in Constants.MonitoringId and ended on disconnect, on
 * selecting another game or server, on closing and on opening the profile window. The public Ui*
 * methods set the connect panel's label, spinners, icon and timer for each connection state.
 */
using MahApps.Metro.Controls;
using Maui_Valnolor_Windows.Models;
using Maui_Valnolor_Windows.Models.Monitoring;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WPF_Valnolor.Repository.Main;
using WPF_Valnolor.Repository.Monitoring;
using WPF_Valnolor.View.Pages;
using WPF_Valnolor.WireGard;
using WPF_Valnolor.Utils;
using XamlRadialProgressBar;

namespace WPF_Valnolor;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Bound lists: LoadGames refills GamesList and LoadServers refills ServersList, each clearing
    /// first.
    /// </summary>
    public ObservableCollection<GameModel> GamesList { get; set; } = new();
    public ObservableCollection<ServerModel> ServersList { get; set; } = new();
    private int UserId { get; set; }
    /// <summary>
    /// Set only after a game's servers have loaded; CreateConfFile reads its packages for the
    /// AllowedApps line.
    /// </summary>
    GameModel SelectedGameModel;
    /// <summary>
    /// An empty value means no usable server is chosen, and ConnectTxt_Tapped then refuses to
    /// connect.
    /// </summary>
    string SelectedBase64Config { get; set; } = string.Empty;
    GameModel clickedGame;
    ServerModel clickedServer;
    private CancellationTokenSource cancellationTokenSource;
    private WiresockManager wiresockManager = new WiresockManager();
    private Stopwatch stopwatch = new Stopwatch();
    /// <summary>
    /// Counts calls to LoadGames so a load can tell whether a newer one started while it was
    /// awaiting.
    /// </summary>
    private int gamesLoadCount;
    public MainWindow()
    {
        InitializeComponent();
        // Set DataContext to self for binding
        DataContext = this;
        Closing += MainWindow_Closing;
    }

    /// <summary>
    /// The search bar stays hidden until the first unfiltered game load has finished.
    /// </summary>
    private async void MainWindow_Loaded(object? sender, RoutedEventArgs e)
    {
        await LoadData();
        et_searchbar.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Handles the event when the main window is closing.
    /// </summary>
    private async void MainWindow_Closing(object? sender, CancelEventArgs e)
    {

        await PostEndConnectionToMonitoringServer();
    }

    private async Task LoadData()
    {
        await LoadGames();
    }

    /// <summary>
    /// Loads the servers asynchronously based on the specified game ID.
    /// </summary>
    /// <param name="gameId">The ID of the game.</param>
    private async Task LoadServers(string gameId)
    {
        try
        {
            // If the call throws, the catch below swallows it; items added before a failure stay
            // in ServersList.
            var result = await new MyRepository().GetAllServersByGameId(gameId);
            if (result != null)
            {
                ServersList.Clear();
                foreach (var item in result.Data)
                {
                    // Icons are cached to disk one at a time before each item is added, so the
                    // list fills in gradually.
                    item.icon_path_local = await AddLocalImagePath(item.icon_path);
                    ServersList.Add(item);
                }
                // Clears the selection so tapping the same server position under a new game is not
                // treated as already selected.
                CollectionView_Servers.SelectedIndex = -1;
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Loads the games asynchronously.
    /// </summary>
    /// <param name="gameName">Optional. The name of the game to filter the search results.</param>
    private async Task LoadGames(string? gameName = null)
    {
        try
        {
            // Example: typing two characters quickly starts load 1 and then load 2; when load 1
            // returns, 1 != 2, so it adds nothing and only load 2 fills the list.
            var load = ++gamesLoadCount;
            var result = await new MyRepository().GetAllGames(gameName);
            if (result != null && load == gamesLoadCount)
            {
                // Rapid typing can run several loads at once; only the latest one clears and fills
                // the collection.
                GamesList.Clear();
                foreach (var item in result.Data)
                {
                    var game = new GameModel
                    {
                        id = item.id,
                        display_name = item.display_name,
                        icon_path = item.icon_path,
                        packages = item.packages,
                        platform_type = item.platform_type,
                        icon_path_local = await AddLocalImagePath(item.icon_path)
                    };

                    // check duplicat
                    if (load == gamesLoadCount && !GamesList.Any(g => g.id == item.id))
                    {
                        GamesList.Add(game);
                    }
                }
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Retrieves the local image path based on the given image URL.
    /// </summary>
    /// <param name="imageUrl">The URL of the image.</param>
    /// <returns>The local image path.</returns>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> fileLocks = new();
    /// <summary>
    /// Returns a cached local file for the icon URL, downloading it on first use, or the URL itself
    /// if the download fails. The fileLocks dictionary holds one semaphore per cache path, so
    /// overlapping loads asking for the same icon wait for each other. The second caller then finds
    /// the file present and skips the download.
    /// </summary>
    private async Task<string> AddLocalImagePath(string imageUrl)
    {
        string extension = System.IO.Path.GetExtension(imageUrl);
        // The file name is the MD5 hash of the URL, as 32 lowercase hex characters, plus the URL's
        // extension. For example, an icon ending in .png becomes a 32-character hex name followed
        // by .png, so the same URL always maps to the same file.
        string uniqueFileName = BitConverter.ToString(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(imageUrl)))
            .Replace("-", "").ToLower() + extension;

        string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string cacheFolderPath = System.IO.Path.Combine(appDataPath, "WPF_Valnolor", "Cache");

        if (!Directory.Exists(cacheFolderPath))
        {
            Directory.CreateDirectory(cacheFolderPath);
        }

        string filePath = System.IO.Path.Combine(cacheFolderPath, uniqueFileName);

        SemaphoreSlim fileLock = fileLocks.GetOrAdd(filePath, _ => new SemaphoreSlim(1, 1));

        await fileLock.WaitAsync();
        try
        {
            if (!File.Exists(filePath))
            {
                await WpfUtils.DownloadAndSaveImageAsync(imageUrl, filePath);
            }
            return filePath;
        }
        catch (Exception)
        {
            // Falling back to the remote URL lets image sources still load over the network when
            // caching fails.
            return imageUrl;
        }
        finally
        {
            // Released in finally so a failed download never leaves the path locked for later
            // callers.
            fileLock.Release();
        }
    }


    /// <summary>
    /// Event handler for the search field text changed event.
    /// </summary>
    /// <param name="sender">The object that raised the event.</param>
    /// <param name="e">The event arguments.</param>
    private async void SearchField_TextChanged(object sender, TextChangedEventArgs e)
    {
        var searchText = et_searchbar.Text;
        if (!string.IsNullOrEmpty(searchText))
        {
            SetImageSource(image_serachbar, MaterialDesignThemes.Wpf.PackIconKind.CloseCircle);
        }
        else
        {
            SetImageSource(image_serachbar, MaterialDesignThemes.Wpf.PackIconKind.SearchWeak);
        }

        // Example: "ab" (length 2) reloads the full list, while "abc" (length 3) asks the
        // repository for games matching "abc".
        if (searchText.Length > 2)
        {
            await LoadGames(searchText);
        }
        else
        {
            await LoadGames();
        }
    }

    private async void SearchBarIcon_Tapped(object? sender, MouseButtonEventArgs e)
    {
        if (!string.IsNullOrEmpty(et_searchbar.Text))
        {
            et_searchbar.Text = string.Empty;
            await LoadGames();
        }
    }

    /// <summary>
    /// Event handler for the CollectionViewGames_Tapped event.
    /// This event is triggered when a user taps on a collection view game.
    /// </summary>
    /// <param name="sender">The object that raised the event.</param>
    /// <param name="e">The event arguments.</param>
    private async void CollectionViewGames_Tapped(object sender, MouseButtonEventArgs e)
    {
        // Any running tunnel is dropped and its monitoring record ended before a different game is
        // shown.
        await DisoconectWireSockConnection();

        if (sender is FrameworkElement element && element.DataContext is GameModel model)
        {
            clickedGame = model;
            SelectedBase64Config = string.Empty;
            loadingbar_server.Visibility = Visibility.Visible;
            // SelectedGameModel is assigned only after this await, so during the load it still
            // refers to the previous game.
            await LoadServers(clickedGame.id.ToString());
            SetGameInfoInConnectPannel(clickedGame);
            SelectedGameModel = clickedGame;
            loadingbar_server.Visibility = Visibility.Hidden;
            layout_connected_server.Visibility = Visibility.Hidden;
        }
    }

    private void SetGameInfoInConnectPannel(GameModel clickedGame)
    {
        try
        {
            txt_connect_game_name.Text = clickedGame.display_name;
            // If the path cannot form a Uri, the name is already updated but the previous image
            // stays.
            img_connect_game.Source = new BitmapImage(new Uri(clickedGame.icon_path_local));
            layout_connected_server.Visibility = Visibility.Hidden;
        }
        catch
        {
        }
    }

    private async void CollectionViewServer_Tapped(object sender, MouseButtonEventArgs e)
    {
        // Tapping any server also tears down an active connection first.
        await DisoconectWireSockConnection();

        if (sender is FrameworkElement element && element.DataContext is ServerModel model)
        {
            clickedServer = model;
            var resultGetServerConfigInfo = await new MyRepository().GetServerConfigInfo(clickedServer.id.ToString());

            // Exact text match on the repository message; any other message, including a
            // differently worded one, goes to the else branch.
            if (resultGetServerConfigInfo.Message == "you dont have requirement subscription")
            {
                var accountListModal = new AccountListModal()
                {
                    Owner = this
                };

                // ShowDialog blocks until the account modal closes, and the config is cleared
                // afterwards so Connect cannot use a stale one.
                accountListModal.ShowDialog();
                SelectedBase64Config = string.Empty;
            }
            else
            {
                SetServerInfoInConnectPannel(clickedServer);
                // An empty config from the server clears the stored one, so Connect asks for a server.
                SelectedBase64Config = resultGetServerConfigInfo.Data.config ?? string.Empty;
            }

        }
    }

    public string ConfFilePath { get; set; }

    /// <summary>
    /// Event handler for the ConnectTxt_Tapped event.
    /// This event is triggered when the user taps on the connect text.
    /// </summary>
    /// <param name="sender">The object that raised the event.</param>
    /// <param name="e">The event arguments.</param>
    private async void ConnectTxt_Tapped(object? sender, MouseButtonEventArgs e)
    {
        try
        {
            if (!wiresockManager.Connected)
            {
                if (string.IsNullOrEmpty(SelectedBase64Config))
                {
                    MessageBox.Show("Please Select a Server", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    await UiConnecting();
                    // The one-second pause keeps the Connecting state visible before the config
                    // file is written and the tunnel starts.
                    await Task.Delay(1000);
                    ConfFilePath = await CreateConfFile();


                    // The success path ends here; the connected state and the monitoring start are
                    // handled by UiConnected.
                    ConnectWiresock(ConfFilePath);
                }
            }
            else
            {
                // Disconnect order: stop the timer, show Disconnected for two seconds and reset
                // the panel, kill the tunnel, then end the monitoring record.
                TimerOnStopClicked();
                await UiDisonnect();
                wiresockManager.Kill();
                await PostEndConnectionToMonitoringServer();
            }
        }
        catch (Exception ex)
        {
            // Any exception thrown while connecting or disconnecting, including one from writing
            // the config, shows the failure state with the exception message.
            await UiFaildToConnect("Exception: " + ex.Message);
        }
    }

    private void ConnectWiresock(string filePath)
    {
        wiresockManager.Connect(filePath, this);
    }
    private async Task DisoconectWireSockConnection()
    {
        try
        {
            // UI and tunnel teardown happen only when connected, but the monitoring end is
            // attempted every time; it posts nothing if no record id is stored.
            if (wiresockManager.Connected)
            {
                TimerOnStopClicked();
                await UiConnect();
            }
            await PostEndConnectionToMonitoringServer();
        }
        catch
        {
        }
    }


    private async Task PostStartConnectionToMonitoringServer()
    {
        try
        {
            var userInfo = await new MyRepository().GetUserInfo();
            if (userInfo != null)
            {
                // If user info is null, the UserId from the previous successful call is sent.
                UserId = userInfo.Data.id;
            }

            var repository = new MyRepositoryMonitoring();
            if (clickedGame != null && clickedServer != null)
            {
                var model = new MonitoringSentData
                {
                    gameName = clickedGame.display_name,
                    serverName = clickedServer.display_name,
                    os = "windows",
                    deviceModel = "PC",
                    osVersion = Environment.OSVersion.ToString(),
                    userId = UserId,
                    username = AppSettings.Get<string>(Constants.UserNameKey,"")
                };
                // The returned id is stored in a static, so the static
                // PostEndConnectionToMonitoringServer can end it from any caller; a null result
                // stores an empty string.
                Constants.MonitoringId = await repository.PostStartConnection(model) ?? string.Empty;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Clearing the id after posting means repeated calls (switching, closing, profile) end each
    /// started record at most once.
    /// </summary>
    public static async Task PostEndConnectionToMonitoringServer()
    {
        try
        {
            if (!string.IsNullOrEmpty(Constants.MonitoringId))
            {
                var repository = new MyRepositoryMonitoring();
                await repository.PostEndConnection(Constants.MonitoringId);
                Constants.MonitoringId = string.Empty;
            }

        }
        catch
        {
        }
    }

    #region onConnect

    public async Task UiConnect()
    {
        // Removes the temporary config and stops the tunnel process before resetting the panel to
        // its idle Connect state.
        DeleteConfFile();
        wiresockManager.Kill();
        label_connect_state.Foreground = (SolidColorBrush)Application.Current.Resources["myAccentColor"];
        label_connect_state.Text = "Connect";

        loadingbar_connect.Visibility = Visibility.Hidden;
        progressbar_ring.Visibility = Visibility.Hidden;


        await AnimateConnectionIcon("disconnect");

        // When the server panel is hidden, no server is shown as chosen, so the config is cleared
        // and Connect will ask for a server.
        if (layout_connected_server.Visibility != Visibility.Visible)
        {
            SelectedBase64Config = string.Empty;
        }
    }

    public async Task UiConnected()
    {
        // The .conf file is only needed while connecting and is deleted once the tunnel is up.
        DeleteConfFile();
        // Not awaited to completion: the timer loop keeps running until TimerOnStopClicked cancels
        // it.
        TimerOnStartClicked();
        label_connect_state.Foreground = (SolidColorBrush)Application.Current.Resources["myRed"];
        label_connect_state.Text = "Connected";
        loadingbar_connect.Visibility = Visibility.Hidden;
        progressbar_ring.Visibility = Visibility.Hidden;

        await AnimateConnectionIcon("connected");
        await PostStartConnectionToMonitoringServer();
    }

    public async Task UiDisonnect()
    {
        try
        {
            DeleteConfFile();
            loadingbar_connect.Visibility = Visibility.Hidden;
            progressbar_ring.Visibility = Visibility.Hidden;

            label_connect_state.Foreground = (SolidColorBrush)Application.Current.Resources["myRed"];
            label_connect_state.Text = "Disconnected";

            // Keeps "Disconnected" on screen for two seconds before UiConnect resets the panel.
            await Task.Delay(2000);
            await UiConnect();
        }
        catch
        {
        }
    }

    public async Task UiConnecting()
    {
        label_connect_state.Text = "Connecting";
        label_connect_state.Foreground = Brushes.Yellow;


        loadingbar_connect.Visibility = Visibility.Visible;
        progressbar_ring.Visibility = Visibility.Visible;
        await AnimateConnectionIcon("connecting");
    }

    public async Task UiFaildToConnect(string? message = null)
    {
        DeleteConfFile();

        loadingbar_connect.Visibility = Visibility.Hidden;
        progressbar_ring.Visibility = Visibility.Hidden;
        label_connect_state.Foreground = (SolidColorBrush)Application.Current.Resources["myRed"];
        label_connect_state.Text = "Failed to Connect";

        if (message != null)
        {
            MessageBox.Show(message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        // The failure text stays for two seconds, after the message box is dismissed if one was
        // shown, before the panel resets.
        await Task.Delay(2000);
        await UiConnect();
    }

    private async Task AnimateConnectionIcon(string iconName)
    {
        try
        {
            //Opacity 1 => 0
            var fadeOutAmin = new DoubleAnimation(1.0, 0.0, TimeSpan.FromMilliseconds(250));
            image_connect_state.BeginAnimation(OpacityProperty, fadeOutAmin);

            // The 400 ms wait is longer than the 250 ms fade-out, so the icon is swapped while it
            // is fully transparent.
            await Task.Delay(400);
            //add new icon
            image_connect_state.Source = new BitmapImage(new Uri($"/Resources/Images/ConnectionState/{iconName}.png", UriKind.Relative));

            // Opacity 0 => 1
            var fadeInAmin = new DoubleAnimation(0.0, 1.0, TimeSpan.FromMilliseconds(300));
            // The animation's end value of 1 stays in effect on the control after the fade-in
            // completes.
            image_connect_state.BeginAnimation(OpacityProperty, fadeInAmin);
        }
        catch
        {
        }

    }

    #endregion

    private void SetImageSource(MaterialDesignThemes.Wpf.PackIcon imgControl, MaterialDesignThemes.Wpf.PackIconKind imageName)
    {
        try
        {
            imgControl.Kind = imageName;

        }
        catch
        {
        }
    }

    private async void TimerOnStartClicked()
    {
        // Each start makes a new token source; TimerOnStopClicked cancels only the one stored most
        // recently.
        cancellationTokenSource = new CancellationTokenSource();
        stopwatch.Restart();

        await StartTimerAsync(cancellationTokenSource.Token);
    }

    private void TimerOnStopClicked()
    {
        cancellationTokenSource?.Cancel();
        stopwatch.Stop();
        label_connect_timer.Text = "00:00:00";
    }

    private async Task StartTimerAsync(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Hours come from TotalHours, so they do not wrap at 24. For example, 25 h 2
                    // min 7 s shows as "25:02:07".
                    label_connect_timer.Text = $@"{(int)stopwatch.Elapsed.TotalHours:00}:{stopwatch.Elapsed:mm\:ss}";
                });

                // Cancelling the token makes this delay throw, and the catch ends the loop.
                await Task.Delay(1000, token);
            }
        }
        catch
        {
        }
    }

    private async Task<string> CreateConfFile()
    {
        string appDataPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
        string folderPath = System.IO.Path.Combine(appDataPath, "WPF_Valnolor", "Configs");

        if (!Directory.Exists(folderPath))
        {
            Directory.CreateDirectory(folderPath);
        }


        // Fixed file name, so each connect attempt overwrites the previous config.
        string filename = "Valnolor_Tun.conf";
        string filePath = System.IO.Path.Combine(folderPath, filename);

        using (StreamWriter writer = new StreamWriter(filePath))
        {
            string str = WpfUtils.Base64Decode(SelectedBase64Config);
            if (SelectedGameModel != null)
            {
                if (SelectedGameModel.packages.Length > 0)
                {
                    var apps = string.Join(", ", SelectedGameModel.packages.Select(p => p.name));
                    // Example: packages named "a.exe" and "b.exe" append the line "AllowedApps =
                    // a.exe, b.exe" after the decoded config.
                    str += "\r\nAllowedApps = " + apps;

                }
            }
            await writer.WriteAsync(str);
        }

        return filePath;
    }

    private void DeleteConfFile()
    {
        try
        {

            // The path is only set by a connect attempt, so before the first one this does
            // nothing.
            if (!string.IsNullOrEmpty(ConfFilePath) && System.IO.File.Exists(ConfFilePath))
            {
                System.IO.File.Delete(ConfFilePath);
            }
        }
        catch
        {
        }
    }

    private void SetServerInfoInConnectPannel(ServerModel? clickedServer)
    {

        layout_connected_server.Visibility = Visibility.Visible;
        // RelativeOrAbsolute accepts both a cached local path and the remote URL fallback from
        // AddLocalImagePath.
        image_state_server.Source = new BitmapImage(new Uri(clickedServer.icon_path_local, UriKind.RelativeOrAbsolute));
        label_country.Text = clickedServer.display_name;
    }


    private async void Profile_Tapped(object sender, MouseButtonEventArgs e)
    {
        // The monitoring record is ended before this window closes; the Closing handler then finds
        // no id and posts nothing more.
        await PostEndConnectionToMonitoringServer();
        var page = new UserInfoWindow();
        page.Show();
        this.Close();

    }
}

/*
 * Collects static helpers for a WPF front end: reading the item behind a click or selection, a
 * short highlight animation, message boxes, opening the browser, a ping-based internet check, and
 * locating the WireSock client. Detection tries registry uninstall entries and Program Files
 * folders first, then the Windows service list. On success it prepends the client's folder to this
 * process's PATH, so the client can later be started by name. One download helper streams through
 * a shared HttpClient and deletes partial files on failure, and the other buffers the whole file
 * and reports errors in a message box.
 */
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace WPF_Valnolor.Utils
{
    public static class WpfUtils
    {
        /// <summary>
        /// One client is reused for every streamed download instead of creating a new one per call.
        /// </summary>
        private static readonly HttpClient sharedClient = new();

        public static T GetValueFromTapped<T>(RoutedEventArgs e)
        {
            try
            {
                // Returns the DataContext of the element that raised the event when it is a T. Any
                // other source or context, or an exception, gives default(T).
                if (e.Source is FrameworkElement element)
                {
                    var item = element.DataContext;

                    if (item is T value)
                    {
                        return value;
                    }
                }
            }
            catch
            {
            }
            return default(T);
        }

        public static T GetValueFromCollectionView<T>(SelectionChangedEventArgs e)
        {
            // Takes the first newly selected item; when AddedItems is empty the cast receives
            // null.
            return (T)e.AddedItems.Cast<object>().FirstOrDefault();
        }

        /// <summary>
        /// Flashes the row in three steps, about 600 ms in all: light cyan for 300 ms, then teal
        /// with white text for 300 ms, then back to white with black text. Because the method is
        /// async void, its exceptions have no caller to reach, so the catch absorbs them.
        /// </summary>
        public static async void ChangeItemListBackGround(Border border, TextBlock label)
        {
            try
            {
                border.Background = Brushes.LightCyan;
                await Task.Delay(300);

                label.Foreground = Brushes.White;
                border.Background = new BrushConverter().ConvertFrom("#0F7F8C") as Brush;
                await Task.Delay(300);
                border.Background = Brushes.White;

                label.Foreground = Brushes.Black;
            }
            catch
            {
            }
        }

        public static Color GetColorFromResource(string key, Application app)
        {
            var resource = app.Resources[key];
            // A missing key or a resource of another type, such as a Brush, yields Transparent.
            if (resource is Color color)
                return color;

            return Colors.Transparent;
        }

        public static void ShowSuccessAlert(string message = "The operation was successful")
        {
            MessageBox.Show(message, "Message", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        public static void ShowErrorAlert(string message = "Operation failed")
        {
            MessageBox.Show(message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public static void OpenBrowser()
        {
            try
            {
                // UseShellExecute lets the shell open the link in the default browser; any failure
                // is ignored.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://netboost.example/")
                {
                    UseShellExecute = true
                });
            }
            catch { }
        }


        public static bool IsWireSockInstalled()
        {
            bool isInstalled = false;
            // The service lookup runs only when the registry and folder checks find nothing.
            if (IsWireSockInstalledByREG())
            {
                isInstalled = true;
            }
            else
            {
                if (IsWireSockInstalledViaService(out string resolvedPath))
                {
                    if (!string.IsNullOrEmpty(resolvedPath))
                    {
                        try
                        {
                            var envPath = Environment.GetEnvironmentVariable("PATH") ?? "";
                            // Contains matches any substring, so the folder is added only when its
                            // text is not already present. The change reaches this process and the
                            // children it starts, not the system PATH.
                            if (!envPath.Contains(resolvedPath, StringComparison.OrdinalIgnoreCase))
                            {
                                Environment.SetEnvironmentVariable("PATH", resolvedPath + ";" + envPath, EnvironmentVariableTarget.Process);
                            }
                        }
                        catch { }
                    }
                    // The service counts as installed even when its executable path could not be
                    // resolved.
                    isInstalled = true;
                }
            }

            return isInstalled;
        }

        public static bool IsWireSockInstalledViaService(out string resolvedPath)
        {
            resolvedPath = null;
            var targetServices = new[] { "wiresock-client-service", "wiresock-pro-client-service" };

            try
            {
                var services = System.ServiceProcess.ServiceController.GetServices();
                // Takes the first service with either name, ignoring case. Every other controller
                // is disposed right away, and the matched one is disposed by the using below.
                var service = services.FirstOrDefault(s => targetServices.Contains(s.ServiceName, StringComparer.OrdinalIgnoreCase));
                foreach (var s in services)
                    if (s != service) s.Dispose();
                if (service != null)
                {
                    using (service)
                    using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{service.ServiceName}"))
                    {
                        if (key != null)
                        {
                            string imagePath = key.GetValue("ImagePath")?.ToString();
                            if (!string.IsNullOrEmpty(imagePath))
                            {
                                // ImagePath may be quoted and carry arguments, so quotes are
                                // removed and the text is cut just after .exe. For example,
                                // "C:\Tools\svc.exe" -run becomes C:\Tools\svc.exe.
                                string cleanPath = imagePath.Replace("\"", "").Trim();


                                if (cleanPath.Contains(".exe", StringComparison.OrdinalIgnoreCase))
                                    cleanPath = cleanPath.Substring(0, cleanPath.IndexOf(".exe", StringComparison.OrdinalIgnoreCase) + 4);

                                if (File.Exists(cleanPath))
                                {
                                    resolvedPath = Path.GetDirectoryName(cleanPath);
                                    return true;
                                }
                            }
                        }
                    }

                    // Reached when the service exists but its registry value or file is missing,
                    // so resolvedPath stays null.
                    return true;
                }
            }
            catch { }

            // Also returned when reading services or the registry throws, even after a service was
            // matched.
            return false;
        }

        public static bool IsWireSockInstalledByREG()
        {
            // Prefers an InstallLocation from the uninstall entries, then the two known Program
            // Files folders, checked in that order.
            string installPath = GetInstallPathFromRegistry();

            if (string.IsNullOrEmpty(installPath))
            {
                string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                string pathSecure = Path.Combine(programFiles, "WireSock Secure Connect");
                string pathVpnClient = Path.Combine(programFiles, "WireSock VPN Client");

                if (Directory.Exists(pathSecure)) installPath = pathSecure;
                else if (Directory.Exists(pathVpnClient)) installPath = pathVpnClient;
            }

            if (string.IsNullOrEmpty(installPath)) return false;

            string binPath = Path.Combine(installPath, "bin");
            string exePath = Path.Combine(binPath, "wiresock-client.exe");

            // The client is looked for under bin first. If it is not there, the install root is
            // tried and becomes the folder added to PATH instead.
            if (!File.Exists(exePath))
            {
                exePath = Path.Combine(installPath, "wiresock-client.exe");
                binPath = installPath;
            }

            bool isValid = File.Exists(exePath);

            if (isValid)
            {
                try
                {
                    var path = Environment.GetEnvironmentVariable("PATH") ?? "";
                    if (!path.Contains(binPath, StringComparison.OrdinalIgnoreCase))
                    {
                        Environment.SetEnvironmentVariable("PATH", binPath + ";" + path, EnvironmentVariableTarget.Process);
                    }
                }
                catch { }
            }

            return isValid;
        }

        private static string GetInstallPathFromRegistry()
        {
            try
            {
                // Only the 64-bit registry view is read here, and an entry counts only if its
                // folder exists.
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                string[] keys = {
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\WireSock Secure Connect",
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\WireSock VPN Client"
                };

                foreach (var k in keys)
                {
                    using var key = baseKey.OpenSubKey(k);
                    if (key != null)
                    {
                        var val = key.GetValue("InstallLocation")?.ToString();
                        if (!string.IsNullOrEmpty(val) && Directory.Exists(val)) return val;
                    }
                }
            }
            catch
            { }
            return null;
        }

        public static async Task GetWiresockInstaller(string msipath)
        {
            var source = await WPF_Valnolor.View.Pages.LoginWindow.CallWireSockMsiInfoApi();
            // Any difference in version code, higher or lower, triggers the download, which
            // overwrites msipath. Download errors propagate to the caller.
            if (source.Data.version_code != Constants.WiresockVersionInResource)
            {
                await DownloadAndSaveImageAsync(source.Data.link, msipath);
            }
        }

        public static async Task DownloadAndSaveImageAsync(string imageUrl, string filePath, CancellationToken token = default)
        {
            try
            {
                // ResponseHeadersRead returns once the headers arrive, so the body is streamed to
                // disk instead of being buffered.
                using var response = await sharedClient.GetAsync(imageUrl, HttpCompletionOption.ResponseHeadersRead, token);

                response.EnsureSuccessStatusCode();

                // FileMode.Create truncates an existing file, and the final true opens it for
                // asynchronous I/O.
                using var fs = new System.IO.FileStream(filePath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None, 4096, true);

                await response.Content.CopyToAsync(fs, token);
            }
            catch (Exception)
            {
                // The stream is disposed on leaving the try block, so the partial file can be
                // deleted here before the exception is rethrown.
                if (System.IO.File.Exists(filePath))
                    System.IO.File.Delete(filePath);

                throw;
            }
        }

        /// <summary>
        /// Tries the 64-bit view, then the 32-bit view, and returns null when neither has the key.
        /// The caller owns the returned key and must dispose it.
        /// </summary>
        private static RegistryKey GetWireSockRegKey()
        {
            using (RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                var key = localKey.OpenSubKey(@"SOFTWARE\WireSock Foundation\WireSock Secure Connect");
                if (key != null) return key;
            }

            using (RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                var key = localKey.OpenSubKey(@"SOFTWARE\WireSock Foundation\WireSock Secure Connect");
                if (key != null) return key;
            }

            return null;
        }

        public static string Base64Decode(string base64)
        {
            // Throws FormatException for text that is not valid Base64; the decoded bytes are read
            // as UTF-8.
            var bytes = Convert.FromBase64String(base64);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }

        public static async Task DownloadAndSaveFileAsync(string url, string path)
        {
            try
            {
                // Unlike DownloadAndSaveImageAsync, this holds the whole body in memory, writes it
                // in one call, and shows failures in an error box instead of throwing.
                using var client = new HttpClient();
                var fileBytes = await client.GetByteArrayAsync(url);
                await File.WriteAllBytesAsync(path, fileBytes);
            }
            catch (Exception ex)
            {
                ShowErrorAlert(ex.Message);
            }
        }

        public static string FindWiresockInstallPath()
        {
            try
            {
                using var key = GetWireSockRegKey();
                // With no key, key is null and the call throws; the catch turns that into an empty
                // string, as it does for a missing InstallLocation.
                return System.IO.Path.Combine(key.GetValue("InstallLocation").ToString(), "bin", "wiresock-client.exe");
            }
            catch
            {
                return string.Empty;
            }
        }

        public static async Task<bool> CheckConnection()
        {
            // A message box appears only when the check fails; otherwise callers just get the
            // result.
            var isConnected = await IsInternetAvailable();
            if (!isConnected)
            {
                MessageBox.Show("No network connection detected. Please check your Wi-Fi or Ethernet.", "Connection Error");
            }
            return isConnected;
        }

        public static async Task<bool> IsInternetAvailable()
        {
            try
            {
                using var ping = new System.Net.NetworkInformation.Ping();
                // Sends one ping to a fixed address with a 2000 ms timeout. Any status other than
                // Success, or an exception, counts as offline.
                var reply = await ping.SendPingAsync("178.22.122.100", 2000);
                return reply.Status == System.Net.NetworkInformation.IPStatus.Success;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A call with no argument binds to the parameterless overload above, so this one runs only
        /// with an explicit url. Its exceptions are not caught.
        /// </summary>
        public static void OpenBrowser(string url = "https://netboost.example/")
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }

        public static int GetWireSockInstalledVersion()
        {
            using (var key = GetWireSockRegKey())
            {
                // Returns -1 when there is no registry key or no client executable.
                if (key == null) return -1;

                string wiresockCliLocation = System.IO.Path.Combine(key.GetValue("InstallLocation").ToString(), "bin", "wiresock-client.exe");
                if (!System.IO.File.Exists(wiresockCliLocation)) return -1;

                var version = System.Diagnostics.FileVersionInfo.GetVersionInfo(wiresockCliLocation).FileVersion;
                // Dots are removed before parsing, so a FileVersion of 2.1.0 gives 210 and 1.10.2
                // gives 1102.
                return int.Parse(version.Replace(".", ""));
            }
        }
    }
}

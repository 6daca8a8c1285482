/*
 * Runs the WireSock client as a child process for a given config and reports the tunnel state to
 * MainWindow by matching lines of its standard output. Connect first tries to stop all
 * WiresockConnect processes and the one this instance last started, then calls StartProcess up to
 * MaxRetries times, stopping at the first successful start. Exit and output events arrive off the
 * UI thread, so each report is marshalled through the application dispatcher. The ForceKill flag,
 * set before deliberate kills, tells the Exited handler not to report a failure.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using WPF_Valnolor.Utils;
using WPF_Valnolor.View.Pages;

namespace WPF_Valnolor.WireGard;

internal class WiresockManager
{
    private Process wiresock;

    /// <summary>
    /// Set true only when the tunnel-started message is read; cleared by every Kill.
    /// </summary>
    public bool Connected { get; private set; }
    /// <summary>
    /// The Exited handler consumes it once and resets it to false.
    /// </summary>
    private bool ForceKill;

    /// <summary>
    /// StartProcess returns false only when it throws; e.g. if the first start throws and the
    /// second succeeds, the loop stops after two attempts.
    /// </summary>
    private const int MaxRetries = 3;

    public void Connect(string configPath, MainWindow mainPage)
    {
        KillOther();
        Kill();
        ForceKill = false;

        for (int attempt = 0; attempt < MaxRetries; attempt++)
        {
            if (StartProcess(configPath, mainPage))
                break;
        }
    }

    private bool StartProcess(string configPath, MainWindow mainPage)
    {
        try
        {
            // Redirecting output requires UseShellExecute false, and EnableRaisingEvents is needed
            // for Exited to fire.
            wiresock = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = WpfUtils.FindWiresockInstallPath(),
                    Arguments = $"run -config \"{configPath}\" -log-level debug",
                    Verb = "runas",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                },
                EnableRaisingEvents = true
            };

            // Attach process cleanup
            AppDomain.CurrentDomain.DomainUnload += (_, _) => Kill();
            AppDomain.CurrentDomain.ProcessExit += (_, _) => Kill();
            AppDomain.CurrentDomain.UnhandledException += (_, _) => Kill();

            wiresock.Exited += (_, _) =>
            {
                if (ForceKill)
                {
                    ForceKill = false;
                    return;
                }
                // An exit not caused by Kill or KillOther is reported to the UI as a failure.
                Application.Current.Dispatcher.Invoke(async () => { await mainPage.UiFaildToConnect("Valnolor process exited!"); });
                Kill();
            };

            wiresock.OutputDataReceived += async (_, e) =>
            {
                if (string.IsNullOrEmpty(e.Data)) return;

                // Lines are matched by substring, and only the first matching branch runs.
                if (e.Data.Contains("Wireguard tunnel has been started"))
                {
                    Connected = true;
                    Application.Current.Dispatcher.Invoke(async () => await mainPage.UiConnected());
                }
                else if (e.Data.Contains("WireSock WireGuard VPN Client is running already"))
                {
                    Application.Current.Dispatcher.Invoke(async () => await mainPage.UiFaildToConnect());
                    KillOther();
                    Kill();
                }
                else if (e.Data.Contains("Endpoint is either invalid of failed to resolve"))
                {
                    // Stops further output events before the kill so no more lines from this
                    // process are handled.
                    wiresock.CancelOutputRead();
                    Application.Current.Dispatcher.Invoke(async () => await mainPage.UiFaildToConnect("Endpoint is either invalid or failed to resolve"));
                    Kill();
                }
                else if (e.Data.Contains("Tunnel has failed to start"))
                {
                    wiresock.CancelOutputRead();
                    Application.Current.Dispatcher.Invoke(async () => await mainPage.UiFaildToConnect("Tunnel has failed to start. Please check log"));
                    Kill();
                }
                else if (e.Data.Contains("Failed to initialize Wireguard tunnel"))
                {
                    wiresock.CancelOutputRead();
                    Application.Current.Dispatcher.Invoke(async () => await mainPage.UiFaildToConnect("Failed to initialize Valnolor tunnel. Please check log"));
                    Kill();
                }
            };

            // Stderr is read and discarded; reading it keeps the child from blocking on a full
            // pipe.
            wiresock.ErrorDataReceived += (_, e) => { _ = string.IsNullOrEmpty(e.Data); };

            wiresock.Start();
            // Asynchronous reads can begin only after Start.
            wiresock.BeginOutputReadLine();
            wiresock.BeginErrorReadLine();
            return true;
        }
        catch (Exception ex)
        {
            Application.Current.Dispatcher.Invoke(async () => { await mainPage.UiFaildToConnect("Exception: " + ex.Message); });
            Kill();
            return false;
        }
    }

    public void Kill()
    {
        Connected = false;
        try
        {
            if (wiresock != null && !wiresock.HasExited)
            {
                ForceKill = true;
                wiresock.Kill();
                wiresock.Dispose();
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Kills by name, which includes the process this instance started; ForceKill is set first so
    /// its Exited handler stays silent.
    /// </summary>
    public void KillOther()
    {
        ForceKill = true;
        var processes = Process.GetProcessesByName("WiresockConnect");
        foreach (var p in processes)
            try { p.Kill(); } catch (Exception) { }
    }
}

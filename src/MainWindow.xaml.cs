using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using GarriNex.SecurePlayer.Platform;
using GarriNex.SecurePlayer.Security;

namespace GarriNex.SecurePlayer;

public partial class MainWindow : Window
{
    private const string LoginUrl = "https://app.garrinexacademy.example/login";
    private readonly DispatcherTimer _toastTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    private Task? _browserReady;

    public MainWindow()
    {
        InitializeComponent();
        _toastTimer.Tick += (_, _) =>
        {
            _toastTimer.Stop();
            Toast.Visibility = Visibility.Collapsed;
        };
    }

    internal void ShowManualLogin() => Open(LoginUrl);

    internal void StartWithLaunchToken(string token) => Open(LoginUrl + "?t=" + Uri.EscapeDataString(token));

    /// <summary>
    /// Readies the player, then opens the page. It is async void on purpose: an unexpected
    /// exception reaches App's dispatcher handler, which records it and shows the toast.
    /// </summary>
    private async void Open(string address)
    {
        if (EnvironmentChecks.PlaybackDenialReason() is { } denial)
        {
            ShowStatus(denial);
            return;
        }
        if (WebView2Runtime.InstalledVersion() is null)
        {
            // A failed install opens nothing; the next link or start tries again.
            try
            {
                if (!await WebView2Runtime.InstallAsync(new Progress<string>(ShowStatus)))
                    throw new InvalidOperationException("Le composant vidéo Microsoft n’a pas pu être installé. Relancez GarriNex pour réessayer.");
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Record("webview2-install", ex);
                ShowStatus(ex.Message);
                return;
            }
        }
        // One environment per window: a link forwarded while it is being made waits for the same task.
        _browserReady ??= PrepareBrowserAsync();
        await _browserReady;
        Status.Visibility = Visibility.Collapsed;
        Browser.Source = new Uri(address);
    }

    private async Task PrepareBrowserAsync()
    {
        var environment = await WebView2Runtime.CreateEnvironmentAsync(WebView2Runtime.NewProfileFolder());
        await Browser.EnsureCoreWebView2Async(environment);
        // Before the first page, so no frame of it is ever capturable.
        CaptureProtection.Protect(new WindowInteropHelper(this).Handle);
    }

    private void ShowStatus(string text)
    {
        Status.Text = text;
        Status.Visibility = Visibility.Visible;
    }

    internal void ShowToast(string message)
    {
        ToastText.Text = message;
        Toast.Visibility = Visibility.Visible;
        // A newer message replaces the shown one and gets the full time.
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    internal void RestoreForUser()
    {
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Show();
        Activate();
        // Toggling Topmost puts the window in front of the browser that sent the link, where
        // Activate alone may only flash the taskbar button.
        Topmost = true;
        Topmost = false;
    }

    private void CopyDiagnostics(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(SystemReport.Build(this));
        ShowToast("Diagnostic copié. Collez-le dans votre message au support.");
    }
}

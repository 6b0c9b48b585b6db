/*
 * Keeps the player to one instance per user session. The first process holds a named mutex,
 * registers a custom URL scheme under the current user's registry classes, and listens on a named
 * pipe. Any later process forwards its launch URI (or "activate") over that pipe and exits. A
 * launch URI whose host is "login" yields a token that starts a session in the main window;
 * without one, manual login is shown. Render or startup failures switch graphics to software mode
 * and relaunch the executable, and the first rendered frame later marks the launch healthy.
 */
using System.IO;
using System.Windows;

namespace GarriNex.SecurePlayer;

public partial class App : Application
{
    /// <summary>
    /// The same scheme is used to pick the command-line argument, to name the registry keys and to
    /// validate URIs in TokenFromUri.
    /// </summary>
    private const string ProtocolScheme = "garrinex-player";
    private const string PipeName = "GarriNexAcademySecurePlayer.Activation";
    /// <summary>
    /// The Local\ prefix scopes the mutex to the current session, so other signed-in users each get
    /// their own instance.
    /// </summary>
    internal const string MutexName = @"Local\GarriNexAcademySecurePlayer";
    internal Platform.PlayerSettings Settings { get; private set; } = new();
    private Mutex? _singleInstance;
    private bool _ownsSingleInstance;
    private MainWindow? _main;
    private CancellationTokenSource? _pipeCts;
    private bool _firstFrameRendered;
    /// <summary>
    /// Holds a URI that came over the pipe while _main was still null; OnStartup reads it once and
    /// clears it.
    /// </summary>
    private string? _pendingActivation;
    /// <summary>
    /// Timestamps of handled UI exceptions, pruned to the last 20 seconds before each new one is
    /// counted.
    /// </summary>
    private readonly List<DateTime> _recentErrors = [];

    protected override void OnStartup(StartupEventArgs e)
    {
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception ex)
                StartupDiagnostics.Record("fatal", ex);
        };
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            StartupDiagnostics.Record("background", args.Exception.GetBaseException());
            // The exception is recorded, then marked observed.
            args.SetObserved();
        };
        // Only the first argument that starts with the scheme and a colon is kept; any other
        // arguments are ignored here.
        var protocolArgument = e.Args.FirstOrDefault(a => a.StartsWith(ProtocolScheme + ":", StringComparison.OrdinalIgnoreCase));
        // The mutex is requested as initially owned, so createdNew is true only in the first
        // process of the session.
        _singleInstance = new Mutex(true, MutexName, out var createdNew);
        _ownsSingleInstance = createdNew;
        if (!createdNew)
        {
            // With no protocol argument the literal "activate" is sent; TokenFromUri rejects it,
            // so the running instance only restores its window.
            var delivered = TrySendToRunningInstance(protocolArgument ?? "activate", pipeName: PipeName);
            // Restoring the window directly is tried only when the pipe message could not be
            // delivered.
            var restored = delivered || WindowActivation.RestoreRunningPlayer();
            if (!delivered && !restored)
                MessageBox.Show(
                    "GarriNex est déjà ouvert mais ne répond pas. Fermez « GarriNex.SecurePlayer » dans le Gestionnaire des tâches, puis relancez l’application.",
                    "GarriNex Academy", MessageBoxButton.OK, MessageBoxImage.Warning);
            Shutdown();
            return;
        }
        Settings = Platform.PlayerSettings.Load();
        // Settings are loaded first because Apply reads them together with the arguments.
        Platform.GraphicsMode.Apply(Settings, e.Args);
        StartupDiagnostics.Info("start", $"v{Services.SecureVideoApi.AppVersion}-{System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture}-build{Environment.OSVersion.Version.Build}");
        _ = Task.Run(Platform.WebView2Runtime.DeleteStaleProfiles);
        RegisterProtocol();
        // The listener starts before the window exists; activations handled while _main is null
        // are kept in _pendingActivation.
        StartActivationListener(PipeName);
        base.OnStartup(e);
        try
        {
            _main = new MainWindow();
            MainWindow = _main;
            WindowActivation.FitInitialWindow(_main);
            _main.Loaded += RestoreAfterFirstLayout;
            _main.ContentRendered += MarkHealthyLater;
            _main.Show();
            // A URI received over the pipe during startup takes precedence over the command-line
            // argument.
            var initial = TokenFromUri(_pendingActivation ?? protocolArgument);
            _pendingActivation = null;
            if (initial is not null)
                _main.StartWithLaunchToken(initial);
            else
                _main.ShowManualLogin();
            // The window is restored here and again after its first layout at ContextIdle
            // priority.
            _main.RestoreForUser();
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Record("startup", ex);
            // The first startup failure in hardware mode stores software mode and relaunches; once
            // already in software mode, the user gets an error and the exit code is 1.
            if (!Platform.GraphicsMode.IsSoftware)
            {
                Platform.GraphicsMode.RememberSoftware(Settings, "startup-failure");
                Restart();
                return;
            }
            MessageBox.Show(
                "La fenêtre GarriNex n’a pas pu s’ouvrir. Réinstallez la dernière version depuis app.garrinexacademy.example ou lancez « Diagnostic GarriNex » depuis le menu Démarrer et envoyez le rapport au support.",
                "GarriNex Academy", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    /// <summary>
    /// Runs once on the first ContentRendered and marks the launch healthy 4 seconds later; OnExit
    /// also marks it if a frame was rendered.
    /// </summary>
    private void MarkHealthyLater(object? sender, EventArgs e)
    {
        _firstFrameRendered = true;
        if (_main is not null) _main.ContentRendered -= MarkHealthyLater;
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            Platform.GraphicsMode.MarkLaunchHealthy();
        };
        timer.Start();
    }

    private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs args)
    {
        var ex = args.Exception;
        StartupDiagnostics.Record("ui-exception", ex);
        // Every dispatcher exception is marked handled so the app keeps running unless one of the
        // branches below ends it.
        args.Handled = true;
        if (IsRenderFailure(ex) && !Platform.GraphicsMode.IsSoftware)
        {
            Platform.GraphicsMode.RememberSoftware(Settings, "render-failure");
            MessageBox.Show(
                "Votre carte graphique a rencontré un problème d’affichage. GarriNex va redémarrer en mode d’affichage compatible.",
                "GarriNex Academy", MessageBoxButton.OK, MessageBoxImage.Information);
            Restart();
            return;
        }
        var now = DateTime.UtcNow;
        // Example: errors at 0, 5, 10 and 15 s and a fifth at 18 s leave five entries and shut
        // down. If the fifth comes at 25 s, only the 0 s entry is older than 20 s, so four remain
        // and a toast is shown.
        _recentErrors.RemoveAll(time => now - time > TimeSpan.FromSeconds(20));
        _recentErrors.Add(now);
        if (_recentErrors.Count >= 5)
        {
            MessageBox.Show(
                "GarriNex a rencontré plusieurs erreurs et doit redémarrer. Si le problème continue, utilisez Aide → Copier le diagnostic et envoyez-le au support.",
                "GarriNex Academy", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }
        _main?.ShowToast("Une erreur inattendue est survenue. Si elle se répète, utilisez Aide → Copier le diagnostic.");
    }

    private static bool IsRenderFailure(Exception error)
    {
        // Walks the whole InnerException chain, so a matching cause nested in wrapper exceptions
        // still counts.
        for (Exception? current = error; current is not null; current = current.InnerException)
        {
            // The unchecked cast lets negative HResult ints compare against the three unsigned
            // values below.
            uint code = unchecked((uint)current.HResult);
            if (code is 0x8898009B or 0x88980403 or 0x88980406)
                return true;
            if (current.Message.Contains("UCEERR", StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    /// <summary>
    /// The pipe listener is cancelled and the mutex released before the new process starts, so it
    /// becomes the first instance instead of forwarding to this one. The relaunch gets no
    /// arguments, and Shutdown runs even if starting it fails.
    /// </summary>
    internal void Restart()
    {
        try
        {
            _pipeCts?.Cancel();
            if (_ownsSingleInstance) { _singleInstance?.ReleaseMutex(); _ownsSingleInstance = false; }
            _singleInstance?.Dispose();
            _singleInstance = null;
            var executable = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(executable))
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(executable) { UseShellExecute = false });
        }
        catch (Exception ex) { StartupDiagnostics.Record("restart", ex); }
        Shutdown();
    }

    private void RestoreAfterFirstLayout(object sender, RoutedEventArgs e)
    {
        if (_main is null) return;
        // The handler unsubscribes itself, so the deferred restore is queued only on the first
        // Loaded.
        _main.Loaded -= RestoreAfterFirstLayout;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, () =>
        {
            if (_main?.IsLoaded == true) _main.RestoreForUser();
        });
    }

    internal static string? TokenFromUri(string? uri)
    {
        if (string.IsNullOrWhiteSpace(uri) || !Uri.TryCreate(uri, UriKind.Absolute, out var parsed)) return null;
        if (!parsed.Scheme.Equals(ProtocolScheme, StringComparison.OrdinalIgnoreCase) ||
            !parsed.Host.Equals("login", StringComparison.OrdinalIgnoreCase)) return null;
        foreach (var pair in parsed.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // Splitting on at most two pieces keeps any "=" inside the value; a pair without "="
            // is skipped, and the first "t" key wins regardless of case.
            var pieces = pair.Split('=', 2);
            if (pieces.Length == 2 && pieces[0].Equals("t", StringComparison.OrdinalIgnoreCase))
                return Uri.UnescapeDataString(pieces[1]);
        }
        return null;
    }

    /// <summary>
    /// Rewritten on every startup under the current user's classes, so the registered command
    /// always points at the running executable; failures are only recorded.
    /// </summary>
    private static void RegisterProtocol()
    {
        try
        {
            var executable = Environment.ProcessPath ?? System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrWhiteSpace(executable)) return;

            using (var protocol = Microsoft.Win32.Registry.CurrentUser.CreateSubKey($@"Software\Classes\{ProtocolScheme}"))
            {
                protocol.SetValue(null, "URL:GarriNex Secure Player");
                // The empty "URL Protocol" value is what marks the key as a URL protocol handler
                // for the shell.
                protocol.SetValue("URL Protocol", "");
            }
            using (var icon = Microsoft.Win32.Registry.CurrentUser.CreateSubKey($@"Software\Classes\{ProtocolScheme}\DefaultIcon"))
                icon.SetValue(null, $"\"{executable}\",0");
            using var command = Microsoft.Win32.Registry.CurrentUser.CreateSubKey($@"Software\Classes\{ProtocolScheme}\shell\open\command")!;
            // "%1" hands the clicked URI to a new process as its first argument, where OnStartup
            // picks it up.
            command.SetValue(null, $"\"{executable}\" \"%1\"");
        }
        catch (Exception ex) { StartupDiagnostics.Record("protocol", ex); }
    }

    private void StartActivationListener(string pipeName = PipeName)
    {
        _pipeCts = new CancellationTokenSource();
        var ct = _pipeCts.Token;
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // One connection is served at a time, limited to the current user; a fresh
                    // server is created on each loop pass.
                    using var server = new System.IO.Pipes.NamedPipeServerStream(pipeName,
                        System.IO.Pipes.PipeDirection.In, 1, System.IO.Pipes.PipeTransmissionMode.Byte,
                        System.IO.Pipes.PipeOptions.Asynchronous | System.IO.Pipes.PipeOptions.CurrentUserOnly);
                    await server.WaitForConnectionAsync(ct);
                    using var reader = new StreamReader(server);
                    // Reads until the client closes its end, so one connection carries one URI.
                    var uri = await reader.ReadToEndAsync(ct);
                    var token = TokenFromUri(uri);
                    await Dispatcher.InvokeAsync(() =>
                    {
                        if (_main is null)
                        {
                            // A message without a token is dropped when there is no window yet,
                            // since there is nothing to restore.
                            if (token is not null) _pendingActivation = uri;
                            return;
                        }
                        _main.RestoreForUser();
                        if (token is not null)
                            _main.StartWithLaunchToken(token);
                    });
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex) { StartupDiagnostics.Record("activation-listener", ex); try { await Task.Delay(500, ct); } catch (OperationCanceledException) { break; } }
            }
        }, ct);
    }

    private static bool TrySendToRunningInstance(string uri, string pipeName = PipeName)
    {
        try
        {
            using var client = new System.IO.Pipes.NamedPipeClientStream(".", pipeName, System.IO.Pipes.PipeDirection.Out);
            // Waits at most 3 seconds for the running instance; any failure returns false.
            client.Connect(3000);
            using var writer = new StreamWriter(client) { AutoFlush = true };
            // Disposing the writer and client closes the pipe, which ends ReadToEndAsync on the
            // server side.
            writer.Write(uri);
            return true;
        }
        catch { return false; }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_firstFrameRendered) Platform.GraphicsMode.MarkLaunchHealthy();
        _pipeCts?.Cancel();
        // ReleaseMutex throws ApplicationException when the calling thread does not own the mutex;
        // that case is ignored so exit continues.
        try { if (_ownsSingleInstance) _singleInstance?.ReleaseMutex(); }
        catch (ApplicationException) { }
        _singleInstance?.Dispose();
        base.OnExit(e);
    }
}

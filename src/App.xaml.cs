/*
 * Runs the WPF app as a single instance: the first process creates a named mutex and listens on
 * two named auto-reset events, while any later process signals one of them and exits at once. The
 * first process then logs, records its executable path in the registry, shows a splash, builds the
 * service container and finishes startup asynchronously by showing either the main window or the
 * login view. _pendingLogin and _startupDone let a login request that arrives during startup be
 * held until the main window exists.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using TelneBex.Application.Abstractions;
using TelneBex.Infrastructure;
using TelneBex.Presentation;
using TelneBex.Presentation.Services;
using TelneBex.Presentation.ViewModels;
using TelneBex.Presentation.Views;
using SplashScreen = TelneBex.Presentation.Services.SplashScreen;

namespace TelneBex
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// These names are shared across processes: the mutex decides which process is first, and
        /// the two events carry "activate" and "login" commands from later processes.
        /// </summary>
        private const string InstanceMutexName = "TelneBex_SingleInstance_9F2A";
        private const string ActivateEventName = "TelneBex_Activate_9F2A";
        private const string LoginEventName = "TelneBex_Login_9F2A";
        private const string LOGIN_ARG = "--login";
        private const string LAUNCHER_PATH_KEY = "Software\\RustX";
        private const string LAUNCHER_PATH_VALUE = "LauncherPath";

        /// <summary>
        /// Kept in static fields for the life of the process so the named objects stay open while
        /// the listener threads wait on them.
        /// </summary>
        private static Mutex _instanceMutex = null!;
        private static EventWaitHandle _activateEvent = null!;
        private static EventWaitHandle _loginEvent = null!;
        /// <summary>
        /// _pendingLogin holds a login request that must be honoured once startup ends;
        /// _startupDone is set in StartupAsync's finally block, after which requests go straight to
        /// the main window.
        /// </summary>
        private static volatile bool _pendingLogin;
        private static volatile bool _startupDone;

        public static IServiceProvider Services { get; private set; } = null!;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // When createdNew is false another process already created the mutex, so this process
            // is a duplicate.
            _instanceMutex = new Mutex(true, InstanceMutexName, out bool createdNew);
            _activateEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateEventName);
            _loginEvent = new EventWaitHandle(false, EventResetMode.AutoReset, LoginEventName);

            // Matches the flag case-insensitively at any position, so "--LOGIN" counts too.
            bool loginRequested = e.Args.Any(a => string.Equals(a, LOGIN_ARG, StringComparison.OrdinalIgnoreCase));

            // A duplicate process forwards its intent, a login request or a plain activation, to
            // the first process and exits before any logging or UI.
            if (!createdNew)
            {
                (loginRequested ? _loginEvent : _activateEvent).Set();
                Shutdown();
                return;
            }

            // The listener threads start before the slow startup work so signals sent during it
            // are not missed.
            _pendingLogin = loginRequested;
            StartActivationListener();
            StartLoginListener();

            // The logger is built outside the container so failures before or during
            // ConfigureServices can still be logged; the same instance is later registered as a
            // singleton.
            FileAppLogger logger = new();
            HookGlobalExceptionHandlers(logger);
            StartupBanner.Write(logger);
            WriteLauncherPath(logger);

            SplashScreen splash = new();
            // Start time for the minimum splash duration enforced in StartupAsync.
            long splashStart = Environment.TickCount64;
            splash.Show();

            try
            {
                Services = ConfigureServices(logger);

                // Resolving these now forces their construction here, so a failure lands in the
                // catch below with an error box instead of surfacing later.
                Services.GetRequiredService<ILocalizationService>();
                Services.GetRequiredService<INotificationService>();

                // Refresh runs before the listener is attached; the Warning level forwards binding
                // warnings and errors to the log.
                PresentationTraceSources.Refresh();
                PresentationTraceSources.DataBindingSource.Listeners.Add(
                    new BindingErrorTraceListener(logger));
                PresentationTraceSources.DataBindingSource.Switch.Level = SourceLevels.Warning;
            }
            catch (Exception ex)
            {
                logger.LogException("Startup", ex);
                splash.Close();
                System.Windows.MessageBox.Show("Не удалось запустить лаунчер: " + ex.Message + "\n\nПодробности в логе (%AppData%\\TelneBex\\Logs).", "RustX Launcher", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
                return;
            }

            // Without this, closing the splash, which is then the only window, would end the app
            // before the main window opens.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // Not awaited: OnStartup returns and the rest of startup continues on the dispatcher.
            StartupAsync(splash, splashStart);
        }

        private void HookGlobalExceptionHandlers(IAppLogger logger)
        {
            // This handler cannot stop the process from dying; it only logs, and shows a box when
            // the runtime is terminating.
            AppDomain.CurrentDomain.UnhandledException += (s, args) =>
            {
                logger.LogException("UnhandledException", (Exception)args.ExceptionObject);
                if (args.IsTerminating)
                {
                    System.Windows.MessageBox.Show("Критическая ошибка. Подробности в логе.", "RustX Launcher", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            };
            this.DispatcherUnhandledException += (s, args) =>
            {
                logger.LogException("DispatcherUnhandledException", args.Exception);
                // Marking the exception handled keeps the app running after a UI-thread error.
                args.Handled = true;
                System.Windows.MessageBox.Show("Ошибка: " + args.Exception.Message, "RustX Launcher", MessageBoxButton.OK, MessageBoxImage.Warning);
            };
            TaskScheduler.UnobservedTaskException += (s, args) =>
            {
                logger.LogException("UnobservedTaskException", args.Exception);
                // Marks the exception observed so the runtime does not escalate it.
                args.SetObserved();
            };
        }

        private async Task StartupAsync(SplashScreen splash, long splashStart)
        {
            try
            {
                ShowSystemCheckIfNeeded();

                MainWindow main = Services.GetRequiredService<MainWindow>();
                this.MainWindow = main;

                // If the login check does not complete quickly, proceed and let it finish in the background.
                Task<bool> loginTask = main.LoginAsync();
                // Login is given at most 4000 ms; if it is still running or has failed, authorized
                // defaults to true, so the main window is shown unless a login was requested.
                await Task.WhenAny(loginTask, Task.Delay(4000));
                bool authorized = loginTask.Status == TaskStatus.RanToCompletion ? loginTask.Result : true;

                // Content loading is capped at 5000 ms and keeps running in the background past
                // that.
                await Task.WhenAny(main.LoadContentAsync(), Task.Delay(5000));

                long elapsed = Environment.TickCount64 - splashStart;
                // Keeps the splash up for at least one second: if 350 ms have passed, it waits
                // another 650 ms.
                if (elapsed < 1000)
                {
                    await Task.Delay((int)(1000 - elapsed));
                }

                splash.Close();

                // A pending login, from the command-line argument or from another process during
                // startup, forces the login view even when already authorized.
                if (authorized && !_pendingLogin)
                {
                    main.Show();
                }
                else
                {
                    main.ShowLogin(_pendingLogin);
                }

                _pendingLogin = false;
                // From here closing the last window exits the app as usual.
                this.ShutdownMode = ShutdownMode.OnLastWindowClose;

                // Started without awaiting, so it runs alongside the shown UI.
                Services.GetRequiredService<IIntegrityGuard>().RunAsync();
            }
            catch (Exception ex)
            {
                Services.GetRequiredService<IAppLogger>().LogException("StartupAsync", ex);
                // Restores normal exit behaviour so the app can close even though startup failed.
                this.ShutdownMode = ShutdownMode.OnLastWindowClose;
            }
            finally
            {
                // The finally block also closes the splash on the failure path, where the close
                // above was skipped.
                _startupDone = true;
                splash.Close();
            }
        }

        /// <summary>
        /// Services is still null when a duplicate process shuts down early, hence the
        /// null-conditional access.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            (Services?.GetService<INotificationService>() as IDisposable)?.Dispose();
            base.OnExit(e);
        }

        /// <summary>
        /// Runs before the main window is built; any error is only logged so the check can never
        /// block startup.
        /// </summary>
        private void ShowSystemCheckIfNeeded()
        {
            try
            {
                IConfigService config = Services.GetRequiredService<IConfigService>();
                if (!config.SystemCheckEnabled)
                {
                    return;
                }

                ILocalizationService loc = Services.GetRequiredService<ILocalizationService>();
                var warnings = SystemRequirementsChecker.Check(loc, config);
                Services.GetRequiredService<IAppLogger>().Log("SystemCheck", $"предупреждений: {warnings.Count}");
                if (warnings.Count == 0)
                {
                    return;
                }

                SystemCheckWindow window = new(loc.Get("SysCheckTitle"), loc.Get("SysCheckIntro"), warnings, loc.Get("SysCheckContinue"), loc.Get("SysCheckDontShow"));
                window.ShowDialog();
                if (window.DontShowAgain)
                {
                    // Turns the check off in the config so later startups skip it.
                    config.SystemCheckEnabled = false;
                }
            }
            catch (Exception ex)
            {
                Services.GetRequiredService<IAppLogger>().LogException("SystemCheck", ex);
            }
        }

        private void StartActivationListener()
        {
            new Thread(() =>
            {
                // WaitOne blocks until another process sets the event; each Set wakes this loop
                // once, as the event is auto-reset.
                while (_activateEvent.WaitOne())
                {
                    try
                    {
                        // Invoke marshals onto the UI thread; exceptions are swallowed so the loop
                        // keeps listening.
                        Dispatcher.Invoke(ActivateVisibleWindow);
                    }
                    catch
                    {
                    }
                }
            })
            {
                // A background thread does not keep the process alive after the UI exits.
                IsBackground = true,
                Name = "SingleInstanceActivator"
            }.Start();
        }

        private void StartLoginListener()
        {
            new Thread(() =>
            {
                // Same pattern as the activation listener, for login requests.
                while (_loginEvent.WaitOne())
                {
                    try
                    {
                        Dispatcher.Invoke(HandleLoginCommand);
                    }
                    catch
                    {
                    }
                }
            })
            {
                IsBackground = true,
                Name = "SingleInstanceLogin"
            }.Start();
        }

        private void HandleLoginCommand()
        {
            // Before startup ends there is no main window yet, so the request is stored and
            // StartupAsync shows the login view instead.
            if (!_startupDone)
            {
                _pendingLogin = true;
                return;
            }

            // MainWindow is assigned only in StartupAsync, so the pattern match also guards
            // against an unset window.
            if (this.MainWindow is MainWindow main)
            {
                main.ShowLogin(true);
            }
        }

        /// <summary>
        /// Records the running executable's path under the current user's registry hive, creating
        /// the key if missing; a failure is logged and startup continues.
        /// </summary>
        private static void WriteLauncherPath(IAppLogger logger)
        {
            try
            {
                string? path = Environment.ProcessPath;
                if (string.IsNullOrEmpty(path))
                {
                    return;
                }

                using RegistryKey key = Registry.CurrentUser.CreateSubKey(LAUNCHER_PATH_KEY);
                key.SetValue(LAUNCHER_PATH_VALUE, path, RegistryValueKind.String);
            }
            catch (Exception ex)
            {
                logger.LogException("WriteLauncherPath", ex);
            }
        }

        private void ActivateVisibleWindow()
        {
            Window? target = null;
            // Prefers the first visible window, such as an open dialog or login view, and falls
            // back to MainWindow.
            foreach (Window window in Windows)
            {
                if (window.IsVisible)
                {
                    target = window;
                    break;
                }
            }

            target ??= this.MainWindow;
            if (target == null)
            {
                return;
            }

            if (target.WindowState == WindowState.Minimized)
            {
                target.WindowState = WindowState.Normal;
            }

            target.Show();
            target.Activate();
            // Toggling Topmost on then off brings the window to the front without leaving it
            // pinned above other windows.
            target.Topmost = true;
            target.Topmost = false;
        }

        /// <summary>
        /// Services are singletons shared for the app's lifetime; the view model and windows are
        /// transient, so each resolve builds a new instance.
        /// </summary>
        private static IServiceProvider ConfigureServices(IAppLogger logger)
        {
            ServiceCollection services = new();

            services.AddSingleton<IAppLogger>(logger);
            services.AddSingleton<IConfigService, JsonConfigService>();
            services.AddSingleton<IApiClient, ApiClient>();
            services.AddSingleton<IAuthTokenProvider, NullAuthTokenProvider>();
            services.AddSingleton<IGameLaunchMonitor, GameLaunchMonitor>();
            services.AddSingleton<IGameUpdater, GameUpdater>();
            services.AddSingleton<IGameService, GameService>();
            services.AddSingleton<ILauncherUpdater, LauncherUpdater>();
            services.AddSingleton<ILauncherService, LauncherService>();
            services.AddSingleton<IAppDataStore, AppDataStore>();
            services.AddSingleton<IContentService, ContentService>();
            services.AddSingleton<IAccountService, AccountService>();
            services.AddSingleton<IAvatarService, AvatarService>();
            services.AddSingleton<IDialogService, DialogService>();
            services.AddSingleton<ILauncherUpdateUi, LauncherUpdateUi>();
            services.AddSingleton<ILocalizationService, LocalizationService>();
            services.AddSingleton<INotificationService, TrayNotificationService>();
            services.AddSingleton<IIntegrityGuard, TelneBex.Infrastructure.Security.IntegrityGuard>();

            services.AddTransient<MainWindowViewModel>();
            services.AddTransient<MainWindow>();
            services.AddTransient<LoginWindow>();

            return services.BuildServiceProvider();
        }
    }
}

/*
 * Hosts the plugin inside 3ds Max. The static constructor registers plugin-folder assembly
 * resolution, global exception logging and the HTTP user agent before any other member runs.
 * OpenPanel is the command path: it hooks the UI dispatcher and starts the update check, each only
 * once. It then reactivates the existing panel, opens a new one when a session exists, or runs a
 * background device-code login and returns to the captured dispatcher to open the window or report
 * failure. An update found by the check is shown in a localized dialog, and the user's choice
 * downloads, skips or postpones that version.
 */
using System;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using TalmeNex.Raya.Core;
using TalmeNex.Raya.Core.Auth;


namespace TalmeNex.Raya.Max
{
    /// <summary>
    /// Entry point of the 3ds Max plugin; 3ds Max calls <see cref="OpenPanel"/> when its command is fired.
    /// </summary>
    public static class RayaEntry
    {
        /// <summary>
        /// The single live panel; while non-null, OpenPanel only activates it, and the Closed
        /// handler in OpenWindow resets it to null.
        /// </summary>
        private static PanelWindow _window;
        /// <summary>
        /// 0/1 flag swapped with Interlocked so only one login task runs at a time; the task clears
        /// it in its finally block.
        /// </summary>
        private static int _loginInFlight;
        /// <summary>
        /// Set on the first OpenPanel call, so the update check runs at most once per process.
        /// </summary>
        private static bool _updateStarted;
        /// <summary>
        /// Set before the try, so a hook attempt that throws is not retried on later calls.
        /// </summary>
        private static bool _dispatcherHooked;

        /// <summary>
        /// Language reported by the host (ISO 639-1), resolved to the supported set (en,pl,es,it,de)
        /// </summary>
        internal static string HostLanguage { get; private set; } = RayaLanguage.Resolve(System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);

        /// <summary>
        /// The language guarantees this runs before the first access to any static member, so the
        /// resolver is in place before later code loads dependencies.
        /// </summary>
        static RayaEntry()
        {
            // The runtime raises AssemblyResolve only after its normal probing fails; the handler
            // then looks next to this DLL.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveFromPluginFolder;
            AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandled;
            TaskScheduler.UnobservedTaskException += OnUnobservedTask;
            RayaHttp.SetUserAgent("Raya-3dsMax/" + RayaVersion.Value);
            RayaLog.Write("RayaEntry init. pluginDir=" + (PluginDir() ?? "<null>"));
        }

        private static void OnAppDomainUnhandled(object sender, UnhandledExceptionEventArgs e)
        {
            // Only logs; a terminating exception still ends the process.
            RayaLog.Write("AppDomain.UnhandledException (terminating=" + e.IsTerminating + ")", e.ExceptionObject as Exception);
        }

        private static void OnUnobservedTask(object sender, UnobservedTaskExceptionEventArgs e)
        {
            RayaLog.Write("UnobservedTaskException", e.Exception);
            // Marking the exception observed keeps the runtime from escalating it when the faulted
            // task is finalized.
            e.SetObserved();
        }

        /// <summary>
        /// Binduje handler do Dispatcher.UnhandledException - wyjątki z wątku UI są logowane,
        /// oznaczane jako obsłużone i nie wychodzą poza proces.
        /// </summary>
        private static void HookDispatcher()
        {
            if (_dispatcherHooked) return;
            _dispatcherHooked = true;
            try
            {
                // Binds to the dispatcher of whichever thread calls OpenPanel, which is the thread
                // that creates and shows the panel.
                Dispatcher.CurrentDispatcher.UnhandledException += (s, e) =>
                {
                    RayaLog.Write("Dispatcher.UnhandledException", e.Exception);
                    // Setting Handled stops the exception from propagating further; the message
                    // box sits in its own try because showing UI can fail too.
                    e.Handled = true;
                    try
                    {
                        MessageBox.Show(
                            "Wystąpił błąd w panelu Raya. 3ds Max działa dalej.\n\n" +
                            "Szczegóły zapisano w pliku:\n" +
                            "%LOCALAPPDATA%\\Raya\\max-diag.log\n\n" +
                            "Prosimy przesłać ten plik do wsparcia Raya.",
                            "Raya Design",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                    catch { }
                };
            }
            catch (Exception hookEx)
            {
                RayaLog.Write("HookDispatcher failed", hookEx);
            }
        }

        /// <summary>
        /// Directory with the plugin DLLs, taken from the assembly location or, when that is empty, from its code base.
        /// </summary>
        private static string PluginDir()
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                string location = null;
                try { location = asm.Location; } catch { }
                if (string.IsNullOrEmpty(location))
                {
                    try
                    {
                        var cb = asm.CodeBase;
                        if (!string.IsNullOrEmpty(cb)) location = new Uri(cb).LocalPath;
                    }
                    catch { }
                }
                return string.IsNullOrEmpty(location) ? null : System.IO.Path.GetDirectoryName(location);
            }
            catch { return null; }
        }
        public static void AssemblyMain()
        {
            // Re-reads the current UI culture and overwrites the value set by the property
            // initializer.
            HostLanguage = RayaLanguage.Resolve(System.Globalization.CultureInfo.CurrentUICulture
                                                      .TwoLetterISOLanguageName);
        }
        private static Assembly ResolveFromPluginFolder(object sender, ResolveEventArgs args)
        {
            try
            {
                var missing = new AssemblyName(args.Name).Name;
                // Satellite resource lookups get null, so the runtime falls back to neutral
                // resources instead of searching the plugin folder.
                if (missing.EndsWith(".resources", StringComparison.Ordinal)) return null;
                var dir = PluginDir();
                if (string.IsNullOrEmpty(dir)) { RayaLog.Write("resolve " + missing + " -> NO pluginDir"); return null; }
                var path = System.IO.Path.Combine(dir, missing + ".dll");
                if (System.IO.File.Exists(path)) { RayaLog.Write("resolve " + missing + " -> " + path); return Assembly.LoadFrom(path); }
                RayaLog.Write("resolve " + missing + " -> not found in plugin dir");
                return null;
            }
            catch (Exception ex)
            {
                RayaLog.Write("resolve error: " + ex.Message);
                // Returning null lets the load fail normally or lets other resolve handlers try.
                return null;
            }
        }

        public static void AssemblyShutdown()
        {
            // Closing raises Closed, which also clears _window.
            try { _window?.Close(); } catch { }
        }
        public static void OpenPanel()
        {
            RayaLog.Write("OpenPanel() entered");
            // Both calls come before the early returns, so they take effect even when the panel is
            // already open; each has its own run-once guard.
            HookDispatcher();
            CheckForUpdates();
            if (_window != null) { try { _window.Activate(); } catch { } return; }
            if (DeviceCodeAuth.IsLoggedIn) { OpenWindow(); return; }

            // No valid session: run one device-flow login and open the panel window only once it succeeds.
            if (Interlocked.CompareExchange(ref _loginInFlight, 1, 0) != 0) return;
            // Captured here because, inside Task.Run, CurrentDispatcher would belong to the pool
            // thread rather than the UI thread.
            var dispatcher = Dispatcher.CurrentDispatcher;
            Task.Run(async () =>
            {
                bool ok;
                // An exception from the login counts as a failed login.
                try { ok = await DeviceCodeAuth.LoginAsync(DeviceName()); }
                catch { ok = false; }
                finally { Interlocked.Exchange(ref _loginInFlight, 0); }
                // The flag is already cleared here, so a click during this callback can start a
                // new login. Invoke blocks the pool thread until the UI work, including a modal
                // message box, finishes.
                dispatcher.Invoke(() =>
                {
                    if (ok) OpenWindow();
                    else MessageBox.Show(
                        "Logowanie nie powiodło się lub wygasło. Kliknij przycisk Raya ponownie, aby spróbować jeszcze raz.",
                        "Raya Design",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                });
            });
        }

        /// <summary>Applies a user-chosen language to the live panel window</summary>
        public static void SetLanguage(string code)
        {
            var lang = RayaLanguage.Resolve(code);
            // Saved before it is applied, so the choice persists even when no panel is open.
            LanguageStore.Save(lang);
            var w = _window;
            // The local copy means the null check and the lambda use the same instance even if
            // _window is cleared meanwhile; errors inside the window are ignored.
            w?.Dispatcher.Invoke(() => { try { w.SetLanguage(lang); } catch { } });
        }

        private static void CheckForUpdates()
        {
            if (_updateStarted) return;
            _updateStarted = true;
            var dispatcher = Dispatcher.CurrentDispatcher;
            // A faulted or canceled task makes t.Result throw, leaving info null; a null result
            // likewise shows no dialog. The continuation runs on the thread pool.
            _ = RayaUpdate.CheckAsync("3ds-max", RayaVersion.Value, default).ContinueWith(t =>
            {
                UpdateInfo info = null;
                try { info = t.Result; } catch { }
                // BeginInvoke queues the dialog on the UI thread without blocking the pool thread.
                if (info != null) dispatcher.BeginInvoke(new Action(() => ShowUpdateDialog(info)));
            }, TaskScheduler.Default);
        }

        private static void ShowUpdateDialog(UpdateInfo info)
        {
            // A stored choice wins over the host language; any code other than pl, es, it or de
            // gets the English texts.
            string lang = LanguageStore.Load() ?? HostLanguage;
            string main;
            string content;
            string btnDownload;
            string btnLater;
            string btnSkip;
            switch (lang)
            {
                case "pl":
                    main = "Dostępna nowa wersja wtyczki Raya: " + info.Version;
                    content = "Masz wersję " + RayaVersion.Value + ".";
                    btnDownload = "Pobierz nową wersję";
                    btnLater = "Przypomnij później";
                    btnSkip = "Pomiń tę wersję";
                    break;
                case "es":
                    main = "Hay una nueva versión del complemento Raya: " + info.Version;
                    content = "Tienes la versión " + RayaVersion.Value + ".";
                    btnDownload = "Descargar la nueva versión";
                    btnLater = "Recordar más tarde";
                    btnSkip = "Omitir esta versión";
                    break;
                case "it":
                    main = "È disponibile una nuova versione del plugin Raya: " + info.Version;
                    content = "Hai la versione " + RayaVersion.Value + ".";
                    btnDownload = "Scarica la nuova versione";
                    btnLater = "Ricordamelo più tardi";
                    btnSkip = "Salta questa versione";
                    break;
                case "de":
                    main = "Eine neue Version des Raya-Plugins ist verfügbar: " + info.Version;
                    content = "Du hast Version " + RayaVersion.Value + ".";
                    btnDownload = "Neue Version herunterladen";
                    btnLater = "Später erinnern";
                    btnSkip = "Diese Version überspringen";
                    break;
                default:
                    main = "A new version of the Raya plugin is available: " + info.Version;
                    content = "You have version " + RayaVersion.Value + ".";
                    btnDownload = "Download the new version";
                    btnLater = "Remind me later";
                    btnSkip = "Skip this version";
                    break;
            }
            if (!string.IsNullOrEmpty(info.ReleaseNotes)) content += "\n\n" + info.ReleaseNotes;
            var dlg = new UpdateWindow(main, content, btnDownload, btnLater, btnSkip);
            try { ManagedServices.AppSDK.ConfigureWindowForMax(dlg); } catch { }
            // ShowDialog blocks until the window closes; closing it without a button leaves Choice
            // at Later, which leads to RemindLater.
            dlg.ShowDialog();
            if (dlg.Choice == UpdateWindow.UpdateChoice.Download)
            {
                // UseShellExecute makes the URL open in its default handler; failures are ignored.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(info.DownloadUrl) { UseShellExecute = true }); } catch { }
            }
            else if (dlg.Choice == UpdateWindow.UpdateChoice.Skip)
            {
                RayaUpdate.SaveSkipped("3ds-max", info.Version);
            }
            else
            {
                RayaUpdate.RemindLater("3ds-max");
            }
        }

        private static void OpenWindow()
        {
            _window = new PanelWindow();
            // Clearing the field lets the next OpenPanel create a fresh window instead of
            // activating a closed one.
            _window.Closed += (_, _) => _window = null;
            try { ManagedServices.AppSDK.ConfigureWindowForMax(_window); } catch { }
            _window.Show();
        }

        // Device name shown on the site's device list, e.g. "DESKTOP-ABC123 (3ds Max)".
        private static string DeviceName()
        {
            // Keeps only letters, digits, spaces, parentheses, hyphens and underscores, e.g.
            // "PC.01 (3ds Max)" becomes "PC01 (3ds Max)".
            var raw = Environment.MachineName + " (3ds Max)";
            var sb = new StringBuilder();
            foreach (var c in raw)
                if (char.IsLetterOrDigit(c) || c == ' ' || c == '(' || c == ')' || c == '-' || c == '_') sb.Append(c);
            var name = sb.ToString().Trim();
            return !string.IsNullOrEmpty(name) ? name : "3ds Max";
        }
    }
}

/*
 * Runs a WPF tray application's start-up and shutdown. OnStartup checks for a second instance,
 * settles the company branding and UI language, and builds the tray icon with its view model. It
 * then optionally starts a UDP server, watches for plug-and-play devices and may keep the system
 * awake. Most values come from a shared settings store, but the IsRestarting flag in the
 * application settings carries state across a self-restart: RestartApp sets it and launches a new
 * copy, which sees it, waits and clears it. OnExit and Session_Ending stop the watchers, and
 * Dispose releases them along with the icon and server.
 */
using Hardcodet.Wpf.TaskbarNotification;
using Evvarix.Helpers;
using SyreTra.ViewModel;
using System;
using System.Diagnostics;
using System.Drawing.Text;
using System.Management;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SyreTra
{
    public partial class App : Application, IDisposable
    {
        public TaskbarIcon notifyIcon;
        /// <summary>
        /// Set by IsCompanyKnown before the icon is built, and read by SetCompanyIcon to pick the
        /// branding.
        /// </summary>
        public CompanyType Company;
        /// <summary>
        /// Tray icon's view model, taken from the icon's DataContext in CreateNotifyIcon; every
        /// later start-up step relies on it being set there first.
        /// </summary>
        SyreTraViewModel dc;
        Logger _log;
        NeoLinkBox.NeoLinkBoxServer _NLBox;
        /// <summary>
        /// Fires when a plug-and-play device is added; watcherD fires when one is removed. Both
        /// share one handler.
        /// </summary>
        ManagementEventWatcher watcherC;
        ManagementEventWatcher watcherD;
        /// <summary>
        /// Holds what the wrapper returned in PreventSleep; it stays 0 when sleep prevention is
        /// off.
        /// </summary>
        uint _previousExecutionState;


        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Subscribed before the duplicate check, so even an instance that is about to quit
            // still gets the handler.
            Microsoft.Win32.SystemEvents.SessionEnding += new Microsoft.Win32.SessionEndingEventHandler(Session_Ending);

            _log = Logger.GetInstance();
            _log.Info("---------------- Starting ----------------");

            // The shutdown requested inside the check only runs after this method returns, so the
            // explicit return is what stops the later set-up.
            if (IsAlreadyRunning())
                return;

            if (!IsCompanyKnown())
                return;

            // Sets the UI culture before the tray icon and its resources are created.
            GetLanguageSetting();

            Photometric.Init();

            // On failure CreateNotifyIcon has already shown an error balloon. The process is held
            // for five seconds after it and then shut down without starting the server or
            // watchers.
            if (!CreateNotifyIcon())
            {
                Thread.Sleep(5000);
                Application.Current.Shutdown();
                return;
            }
            
            // These three steps come after CreateNotifyIcon because the server wiring reads dc.
            CreateNeoLinkBox();

            StartUSBEventWatcher();

            PreventSleep();

            // A missing configuration takes precedence over a new network. Either one opens a
            // set-up window and skips player autostart and the coverflow window.
            if (dc.P.HasNoConfiguration)
            {
                notifyIcon.ShowBalloonTip(SyreTra.Properties.Resources.AppName, SyreTra.Properties.Resources.NoConfiguration, BalloonIcon.Info);
                dc.ShowSettingsWindow();
                return;
            }

            if (dc.P.IsNewNetwork)
            {
                notifyIcon.ShowBalloonTip(SyreTra.Properties.Resources.AppName, SyreTra.Properties.Resources.NewNetwork, BalloonIcon.Info);
                dc.ShowNetworkSetupWindow();
                return;
            }

            dc.P.Player.Autostart();

            ShowCoverflowOnStartup();
        }


        /// <summary>
        /// Errors while stopping are logged with only their message. One failure skips the
        /// remaining stops, but base.OnExit still runs.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            try
            {
                if (_NLBox != null)
                    _NLBox.Stop();

                if (watcherC != null)
                    watcherC.Stop();

                if (watcherD != null)
                    watcherD.Stop();
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
            }

            base.OnExit(e);

            _log.Info("---------------- Stopped ----------------");
        }


        /// <summary>
        /// On logoff or system shutdown, shuts down the view model and stops both watchers. This
        /// only happens once dc exists, meaning start-up reached CreateNotifyIcon.
        /// </summary>
        private void Session_Ending(object sender, Microsoft.Win32.SessionEndingEventArgs e)
        {
            _log.Info("----------------Session_Ending ----------------");

            if(dc!=null)
            {
                dc.Shutdown();

                if (watcherC != null)
                    watcherC.Stop();

                if (watcherD != null)
                    watcherD.Stop();
            }
        }


        private bool IsAlreadyRunning()
        {
            bool isAlreadyRunning = false;

            // Set by RestartApp in the previous process. It is cleared and saved at once, and the
            // five-second pause gives the old process time to exit, so the process-name count
            // below does not see two copies.
            if (SyreTra.Properties.Settings.Default.IsRestarting)
            {
                SyreTra.Properties.Settings.Default.IsRestarting = false;
                SyreTra.Properties.Settings.Default.Save();

                System.Threading.Thread.Sleep(5000);
            }

            // Counts processes with the same executable name, including this one, so any count
            // above 1 means another copy is live.
            if (Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length > 1)
            {
                _log.Error("Application already running!");
                MessageBox.Show(SyreTra.Properties.Resources.ApplicationAlreadyRunning, SyreTra.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                Application.Current.Shutdown();
                isAlreadyRunning = true;
            }

            return isAlreadyRunning;
        }


        private bool IsCompanyKnown()
        {
            bool isCompanyKnown = true;

            // Reads the name as a string with "Unknown" as the default. A failed parse leaves
            // Company as Unknown, which the check below turns into Evvarix, so Company never ends
            // as Unknown or as an undefined number.
            if (!Enum.TryParse<CompanyType>(Settings.GetInstance().Read<string>("SyreTra", "Company", "Unknown"), out Company))
                Company = CompanyType.Unknown;

            // Unknown, unparsable or undefined values all fall back to Evvarix.
            if ((!Enum.IsDefined(typeof(CompanyType), Company)) || (Company == CompanyType.Unknown))
                Company = CompanyType.Evvarix;

            return isCompanyKnown;
        }


        private static void GetLanguageSetting()
        {
            string lastLanguage = Settings.GetInstance().Read<string>("SyreTra", "Language", "");
            // An empty setting gives the invariant culture. A name that .NET does not recognise
            // throws, and nothing here catches it.
            Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(lastLanguage);
        }


        private bool CreateNotifyIcon()
        {
            // FindResource throws if the key is missing. The cast to the view model uses as, so a
            // different DataContext leaves dc null.
            notifyIcon = (TaskbarIcon)FindResource("NotifyIcon");
            dc = notifyIcon.DataContext as SyreTraViewModel;

            // Branding and fonts are applied before the context menu is built.
            SetCompanyIcon();

            SetFontSize();

            dc.SetupContextMenu();

            if (!dc.isConnected)
            {
                notifyIcon.ShowBalloonTip(SyreTra.Properties.Resources.AppName, SyreTra.Properties.Resources.NotConnected, BalloonIcon.Error);
                _log.Error(SyreTra.Properties.Resources.NotConnected);
                return false;
            }

            // A failed parse of the player's sequences, or of the task list when one exists,
            // counts as a start-up failure. The exception text goes to both the balloon and the
            // log.
            if (dc.P.Player.SequencePlayerParseException != null)
            {
                notifyIcon.ShowBalloonTip(SyreTra.Properties.Resources.AppName, dc.P.Player.SequencePlayerParseException.ToString(), BalloonIcon.Error);
                _log.Error(dc.P.Player.SequencePlayerParseException.ToString());
                return false;
            }

            if (dc.P.Tasks != null && dc.P.Tasks.AsyncTaskParseException != null)
            {
                notifyIcon.ShowBalloonTip(SyreTra.Properties.Resources.AppName, dc.P.Tasks.AsyncTaskParseException.ToString(), BalloonIcon.Error);
                _log.Error(dc.P.Tasks.AsyncTaskParseException.ToString());
                return false;
            }

            // Falls back to NONE when the setting is missing.
            dc.SyreTraMode = Settings.GetInstance().ReadEnum<SyreTraMode>("SyreTra", "PreSelectedSyreTraMode", SyreTraMode.NONE);

            return true;
        }


        private bool ShowCoverflowOnStartup()
        {
            // Fetches the icon and view model again, even though CreateNotifyIcon already set
            // both. The returned bool is ignored by OnStartup.
            notifyIcon = (TaskbarIcon)FindResource("NotifyIcon");
            dc = notifyIcon.DataContext as SyreTraViewModel;

            bool doShowCoverflow = Settings.GetInstance().Read<bool>("SyreTra", "CoverflowShowOnStartup", false);
            // Requires the setting plus a connection reported by dc.P, not the dc.isConnected
            // checked earlier, and a sequence list that parsed cleanly.
            if (doShowCoverflow && dc.P.isConnected && dc.P.Player.SequencePlayerParseException == null)
            {
                dc.ShowCoverflowWindow();
                return true;
            }

            return false;
        }


        private void SetFontSize()
        {
            // Default size is 14. The font family is changed only if the configured name matches
            // an installed family exactly; otherwise the view model keeps its existing family.
            dc.FontSize = Settings.GetInstance().Read<double>("SyreTra", "FontSize", 14);

            string fontName = Settings.GetInstance().Read<string>("SyreTra", "FontFamily", "Arial");
            if(CheckFont(fontName))
                dc.FontFamily = new FontFamily(fontName);
        }


        private bool CheckFont(string name)
        {
            bool fontOk = false;
            InstalledFontCollection installedFonts = new InstalledFontCollection();
            foreach (System.Drawing.FontFamily item in installedFonts.Families)
            {
                // The comparison is exact and case-sensitive, and the loop walks every family even
                // after a match.
                if (item.Name == name)
                    fontOk = true;
            }
            installedFonts.Dispose();
            return fontOk;
        }


        /// <summary>
        /// Any company other than Rendavex gets the Evvarix branding.
        /// </summary>
        private void SetCompanyIcon()
        {
            if (Company == CompanyType.Rendavex)
            {
                var iconUri = new Uri("pack://application:,,,/Images/rendavexK.ico", UriKind.RelativeOrAbsolute);
                notifyIcon.IconSource = BitmapFrame.Create(iconUri);
                // Copies the brand's entries into shared keys such as CompanyBackground, so the
                // rest of the UI can look up one set of names whichever brand is active.
                Application.Current.Resources["CompanyBackground"] = Application.Current.Resources["RendavexBrush"];
                Application.Current.Resources["CompanyTextColor"] = Application.Current.Resources["RendavexTextColor"];
                Application.Current.Resources["CompanyIconPath"] = "/Images/RendavexK.ico";
                Application.Current.Resources["CompanyLogoPath"] = "pack://application:,,,/Images/Rendavex.jpg";
            }
            else if (Company == CompanyType.Evvarix)
            {
                var iconUri = new Uri("pack://application:,,,/Images/Evvarix.ico", UriKind.RelativeOrAbsolute);
                notifyIcon.IconSource = BitmapFrame.Create(iconUri);
                Application.Current.Resources["CompanyBackground"] = Application.Current.Resources["EvvarixBrush"];
                Application.Current.Resources["CompanyTextColor"] = Application.Current.Resources["EvvarixTextColor"];
                Application.Current.Resources["CompanyIconPath"] = "/Images/Evvarix.ico";
                Application.Current.Resources["CompanyLogoPath"] = "pack://application:,,,/Images/Evvarix.jpg";
            }
            else
            {
                var iconUri = new Uri("pack://application:,,,/Images/Evvarix.ico", UriKind.RelativeOrAbsolute);
                notifyIcon.IconSource = BitmapFrame.Create(iconUri);
                Application.Current.Resources["CompanyBackground"] = Application.Current.Resources["EvvarixBrush"];
                Application.Current.Resources["CompanyTextColor"] = Application.Current.Resources["EvvarixTextColor"];
                Application.Current.Resources["CompanyIconPath"] = "/Images/Evvarix.ico";
                Application.Current.Resources["CompanyLogoPath"] = "pack://application:,,,/Images/Evvarix.jpg";
            }
        }


        public void RestartApp()
        {
            // The flag is saved before the new process starts, so the new process finds it on disk
            // and pauses in IsAlreadyRunning. The device watcher also uses it to ignore further
            // events.
            SyreTra.Properties.Settings.Default.IsRestarting = true;
            SyreTra.Properties.Settings.Default.Save();
            // The new process reads the settings from disk, so what the editors wrote goes there first.
            Evvarix.Helpers.Settings.GetInstance().Flush();

            // Starts the same executable again. Any exception here reaches the caller; the device
            // handler catches and logs it.
            Process.Start(Application.ResourceAssembly.Location);
            Application.Current.Shutdown();
        }


        private void CreateNeoLinkBox()
        {
            bool neolinkboxActive = Settings.GetInstance().Read<bool>("NeoLinkBox", "Enable", false);
            if (neolinkboxActive)
            {
                // Port defaults to 1025. The server is started before the device observer, cycle
                // and player are attached, and that wiring is skipped when there is no view model
                // or device.
                int nbPort = Settings.GetInstance().Read<int>("NeoLinkBox", "UdpPort", 1025);
                _NLBox = new NeoLinkBox.NeoLinkBoxServer(nbPort);

                if (_NLBox != null)
                {
                    _NLBox.Start();

                    if (dc != null && dc.CcdDevice != null)
                    {
                        _NLBox.AddObserver(dc.CcdDevice);
                        _NLBox.DTCycle = dc.DTCycle;
                        _NLBox.Player = dc.Player;
                    }
                }
            }
        }


        void StartUSBEventWatcher()
        {
            watcherC = new ManagementEventWatcher();
            // WITHIN 2 makes WMI poll for new instances every two seconds, so events can arrive up
            // to about two seconds late.
            WqlEventQuery queryC = new WqlEventQuery("SELECT * FROM __InstanceCreationEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_PnPEntity'");
            
            watcherC.EventArrived += new EventArrivedEventHandler(watcher_EventArrived);
            watcherC.Query = queryC;
            watcherC.Start();

            watcherD = new ManagementEventWatcher();
            WqlEventQuery queryD = new WqlEventQuery("SELECT * FROM __InstanceDeletionEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_PnPEntity'");

            watcherD.EventArrived += new EventArrivedEventHandler(watcher_EventArrived);
            watcherD.Query = queryD;
            watcherD.Start();
        }


        private void watcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            (sender as ManagementEventWatcher).Stop();

            if (!Application.Current.CheckAccess())
            {
                // Re-enters on the UI thread and runs the whole method there. Invoke blocks this
                // WMI thread until that call finishes, and the re-entered call stops the
                // already-stopped watcher again.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    watcher_EventArrived(sender, e);
                });

                return;
            }

            try
            {
                if(SyreTra.Properties.Settings.Default.IsRestarting) // ignore all device changed events until app is restarted!
                    return;

                // Restarts when a device is created or deleted whose Name or ClassGuid contains
                // one of these fixed strings. Any other device is ignored.
                var co = e.NewEvent.Properties["TargetInstance"].Value as ManagementBaseObject;

                if (Convert.ToString(co.Properties["Name"].Value).Contains("ubisys USB/ZigBee Gateway"))
                {
                    RestartApp();
                }
                else if (Convert.ToString(co.Properties["ClassGuid"].Value).Contains("{745a17a0-74d3-11d0-b6fe-00a0c90f57da}"))
                {
                    RestartApp();
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
            }

            // Restarts listening unless a restart is now pending, so once RestartApp runs, neither
            // watcher resumes after handling its event.
            if (!SyreTra.Properties.Settings.Default.IsRestarting)
                (sender as ManagementEventWatcher).Start();
        }


        private void PreventSleep()
        {
            bool preventSleep = Settings.GetInstance().Read<bool>("SyreTra", "PreventSleepMode", false);

            if (preventSleep)
            {
                // The wrapper's return value is kept as the previous state. The code treats zero
                // as a failure and logs it as an error.
                _previousExecutionState = NativeMethods.SetThreadExecutionState(0x80000001);

                if (_previousExecutionState == 0)
                {
                    _log.Error("_previousExecutionState==0");
                }
                else
                {
                    _log.Info($"_previousExecutionState=0x{_previousExecutionState:X}");
                }
            }
        }


        #region IDisposable Support
        /// <summary>
        /// Guards Dispose so a second call does nothing.
        /// </summary>
        private bool _disposed;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Only managed members are released, and only when called through Dispose().
                    // OnExit stops these objects but does not dispose them.
                    if (_NLBox != null)
                        _NLBox.Dispose();

                    if (notifyIcon != null)
                        notifyIcon.Dispose();

                    if (watcherC != null)
                        watcherC.Dispose();

                    if (watcherD != null)
                        watcherD.Dispose();
                }
                _disposed = true;
            }
        }
        #endregion
    }
}

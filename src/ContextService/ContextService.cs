/*
 * Runs the context-sensing Windows service. It reacts to service start, stop, shutdown, session
 * and connected-standby events by starting or stopping the shared SensingManager, the helper
 * process and two named-pipe WCF hosts, one serving IRemoteSensing and one serving IHelperSensing.
 * OnStart builds and opens both hosts, then UpdateFeaturesBasedOnAppSettings decides whether
 * sensing stays on, based on whether the app package folder exists and on the MonitorApp setting.
 * That check arms a folder watcher whose handler flips sensing and then arms the opposite watcher,
 * so install and uninstall are tracked in turn. Static flags such as contextServiceActive,
 * standbyState and suppressPrivacySwitchEvents are shared with other classes in the assembly.
 */
using ContextService.Dispatcher;
using ContextService.WcfService;
using System;
using System.Configuration;
using System.IO;
using System.Net.NetworkInformation;
using System.ServiceModel;
using System.ServiceProcess;
using System.Windows.Forms;
using static ContextService.PowerManagement;
using static ContextService.Processes;

namespace ContextService
{
    public class ContextService : ServiceBase
    {
        SensingManager sensingManager;
        /// <summary>
        /// Written together with GUID_DTT_CONTEXT_SERVICE_STATE everywhere in this class: true goes
        /// with 1 and false goes with 0.
        /// </summary>
        internal static bool contextServiceActive = false;
        static readonly Uri wcfServiceAppHostUri = new Uri("net.pipe://localhost/v1/sensing/hup");
        static readonly Uri wcfServiceHelperHostUri = new Uri("net.pipe://localhost/v1/sensing/helper");
        /// <summary>
        /// Static so other classes reach the same helper and watcher state through
        /// ContextService.processManager.
        /// </summary>
        internal static ProcessManager processManager = new ProcessManager();
        ServiceHost WcfServiceAppHost = null;
        ServiceHost WcfServiceHelperHost = null;
        Logger logger;
        UserSettings userSettings;
        static bool standbyState = false;
        PowerNotificationManager powerNotificationManager;
        /// <summary>
        /// Set true on start and whenever CheckCurrentUser loads another user's settings; nothing
        /// in this class clears it.
        /// </summary>
        internal static bool suppressPrivacySwitchEvents;
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Root for service data under the system directory; Logger writes its log files to the
        /// logs subfolder of this path.
        /// </summary>
        public static readonly string baseDir = Path.Combine(System.Environment.SystemDirectory, "drivers", "DriverData", "Intel", "ICSS");
        WcfService.RemoteSensing remoteSensing;

        internal static bool InModernStandby()
        {
            return standbyState;
        }

        /// <summary>
        /// Console harness used by Program in interactive mode: it runs OnStart, waits for Enter,
        /// then runs OnStop. Any exception from either call is reported as a need for administrator
        /// rights.
        /// </summary>
        internal void TestStartupAndStop(string[] args)
        {
            try
            {
                this.OnStart(args);
                Console.ReadLine();
                this.OnStop();
            }
            catch (Exception ex)
            {
                Console.WriteLine("You need to run as administrator. ");
                Console.WriteLine("Exception: " + ex.Message + " Hit Enter key to end.");
                Console.ReadLine();
            }
        }

        AppFileWatcher appWatcher = new AppFileWatcher();

        /// <summary>
        /// The three Can* flags must be set before the service starts so the service control
        /// manager delivers session-change, power and shutdown notifications to the overrides
        /// below.
        /// </summary>
        public ContextService(string[] args)
        {
            InitializeComponent();
            sensingManager = SensingManager.GetInstance();
            logger = new Logger();
            powerNotificationManager = new PowerNotificationManager(this);

            CanHandleSessionChangeEvent = true;
            CanHandlePowerEvent = true;
            CanShutdown = true;
        }

        /// <summary>
        /// True from OnStart until the first connected-standby callback, which only records
        /// standbyState; every later entry or exit is forwarded to the sensing manager.
        /// </summary>
        bool serviceStartTrigger = true;

        /// <summary>
        /// Example: right after OnStart, an exit notification sets standbyState false and clears
        /// serviceStartTrigger without calling OnExitingModernStandby; the next entry does reach
        /// the sensing manager.
        /// </summary>
        internal void OnExitingConnectedStandby()
        {
            standbyState = false;

            if (!serviceStartTrigger)
            {
                logger.Debug("Exiting Connected Standby");
                sensingManager.OnExitingModernStandby();
            }            

            serviceStartTrigger = false;
        }

        internal void OnEnteringConnectedStandby()
        {
            standbyState = true;
          
            if (!serviceStartTrigger)
            {
                logger.Debug("Entering Connected Standby");
                sensingManager.OnEnteringModernStandby();
            }            

            serviceStartTrigger = false;
        }

        /// <summary>
        /// Console connect and logon start the helper and reload user settings if the user changed,
        /// and console disconnect kills the helper. Logoff and remote connect stop sensing, while
        /// logon and unlock also re-run the app-presence check. Lock and any other reason only log
        /// before the base call.
        /// </summary>
        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            logger.Debug("Session Change!  Reason: " +
                changeDescription.Reason.ToString() +
                "  Session: " +
                changeDescription.SessionId.ToString());

            Settings.GetFeatures();

            switch (changeDescription.Reason)
            {
                case SessionChangeReason.ConsoleConnect:
                    logger.Debug(changeDescription.SessionId + " Connect");
                    processManager.StartHelper();
                    CheckCurrentUser();
                    break;

                case SessionChangeReason.ConsoleDisconnect:
                    logger.Debug(changeDescription.SessionId + " Disconnect");
                    processManager.KillHelper();
                    break;

                case SessionChangeReason.SessionLogon:
                    logger.Debug(changeDescription.SessionId + " Logon");
                    processManager.StartHelper();
                    CheckCurrentUser();
                    logger.Debug("Calling AppChecks from SessionLogon");
                    UpdateFeaturesBasedOnAppSettings();
                    break;

                case SessionChangeReason.SessionLogoff:
                    logger.Debug(changeDescription.SessionId + " Logoff");
                    logger.Debug("Calling DisableFeatures from SessionLogoff");
                    sensingManager.StopSensing();
                    break;

                case SessionChangeReason.RemoteConnect:
                    logger.Debug(changeDescription.SessionId + " RemoteConnect");
                    sensingManager.StopSensing();
                    break;

                case SessionChangeReason.SessionLock:
                    logger.Debug("SessionLock is triggered");
                    break;

                case SessionChangeReason.SessionUnlock:
                    logger.Debug("SessionUnlock is triggered");
                    CheckCurrentUser();
                    logger.Debug("Calling AppChecks from SessionUnlock");
                    UpdateFeaturesBasedOnAppSettings();
                    break;
            }

            base.OnSessionChange(changeDescription);
        }

        /// <summary>
        /// Builds, but does not open, the host for the app-facing contract on the given instance.
        /// Transport security with EncryptAndSign protects pipe traffic, the 48-hour receive
        /// timeout lets an idle client session last that long, and MaxConnections 1 limits the
        /// endpoint to one connection. The ServiceHost constructor runs outside the try, so a
        /// failure there reaches OnStart's catch instead of returning null.
        /// </summary>
        private ServiceHost CreateServiceAppHost(object ImplementedContractObject)
        {
            ServiceHost newServiceHost = new ServiceHost(ImplementedContractObject, wcfServiceAppHostUri);
            try
            {
                NetNamedPipeBinding NamedPipeBinding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.Transport)
                {
                    ReceiveTimeout = new System.TimeSpan(48, 0, 0),
                    MaxConnections = 1
                };

                NamedPipeBinding.Security.Transport.ProtectionLevel = System.Net.Security.ProtectionLevel.EncryptAndSign;
                newServiceHost.AddServiceEndpoint(typeof(IRemoteSensing), NamedPipeBinding, "");

                logger.Info("CreateServiceAppHost called successfully.");
                return newServiceHost;
            }
            catch (CommunicationException ce)
            {
                // On failure the host is disposed and null is returned; OnStart turns null into an
                // exception.
                logger.Error("Context Service App host endpoint will be stopped");
                logger.Debug(ce.Message);
                ((IDisposable)newServiceHost)?.Dispose();
                return null;
            }
            catch (Exception e)
            {
                logger.Error("Generic Exception: Context Service App host endpoint will be stopped");
                logger.Debug(e.Message);
                ((IDisposable)newServiceHost)?.Dispose();
                return null;
            }
        }

        /// <summary>
        /// Same setup as the app host, but for the helper contract, plus an 8-second send timeout
        /// so a send to an unresponsive helper fails after 8 seconds instead of the one-minute
        /// default.
        /// </summary>
        private ServiceHost CreateServiceHelperHost(object ImplementedContractObject)
        {
            ServiceHost newServiceHost = new ServiceHost(ImplementedContractObject, wcfServiceHelperHostUri);
            try
            {
                NetNamedPipeBinding NamedPipeBinding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.Transport)
                {
                    SendTimeout = new System.TimeSpan(0, 0, 8),
                    ReceiveTimeout = new System.TimeSpan(48, 0, 0),
                    MaxConnections = 1
                };

                NamedPipeBinding.Security.Transport.ProtectionLevel = System.Net.Security.ProtectionLevel.EncryptAndSign;
                newServiceHost.AddServiceEndpoint(typeof(IHelperSensing), NamedPipeBinding, "");

                logger.Info("CreateServiceHelperHost called successfully.");
                return newServiceHost;
            }
            catch (CommunicationException ce)
            {
                logger.Error("CommunicationException: Context Service Helper endpoint will be stopped");
                logger.Debug(ce.Message);
                ((IDisposable)newServiceHost)?.Dispose();
                return null;
            }
            catch (Exception e)
            {
                logger.Error("Generic Exception: Context Service Helper endpoint will be stopped");
                logger.Debug(e.Message);
                ((IDisposable)newServiceHost)?.Dispose();
                return null;
            }
        }

        /// <summary>
        /// Builds a fresh UserSettings to read the current user name. Settings are loaded only on
        /// the first call or when the name differs from the cached one. For example, an unlock by
        /// the same user keeps the loaded instance, while a switch to another user replaces it and
        /// suppresses privacy-switch events.
        /// </summary>
        private void CheckCurrentUser()
        {
            UserSettings newSettings = new UserSettings();
            if (userSettings == null || !userSettings.UserName.Equals(newSettings.UserName))
            {
                suppressPrivacySwitchEvents = true;
                userSettings = newSettings;
                userSettings.LoadSettings();
            }
        }

        /// <summary>
        /// Logging is configured first so later steps can log. Hosts left from an earlier start are
        /// closed before new ones are built on the same pipe URIs, both hosts are created before
        /// either is opened, and power notifications are registered last. Resetting
        /// serviceStartTrigger keeps the first standby callback after this start from being
        /// forwarded.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            logger.ConfigLoggingLevel();

            string logFile = ConfigurationManager.AppSettings["logFile"];
            logger.ConfigureLogFile(logFile);
            serviceStartTrigger = true;
            logger.Debug("OnStart is triggered");
            processManager.serviceExiting = false;
            suppressPrivacySwitchEvents = true;
            try
            {
                logger.Info("Starting Context Service");
                this.WcfServiceAppHost?.Close();
                this.WcfServiceHelperHost?.Close();
                sensingManager.StartSensing();

                remoteSensing = new RemoteSensing();
                // Setup a host for contract IRemoteSensing
                this.WcfServiceAppHost = CreateServiceAppHost(remoteSensing);
                // CreateServiceAppHost reports failure as null; throwing here routes it to the
                // shared catch below, which aborts whatever hosts exist.
                if (this.WcfServiceAppHost == null)
                {
                    throw new Exception("Service App Host is null");
                }

                //Setup a host for contract IHelperSensing
                this.WcfServiceHelperHost = CreateServiceHelperHost(new HelperSensing());
                if (this.WcfServiceHelperHost == null)
                {
                    throw new Exception("Service Helper Host is null");
                }

                this.WcfServiceAppHost.Open();
                this.WcfServiceHelperHost.Open();
                processManager.GetInitialDttStatus();
                processManager.StartHelper();
                processManager.AppWatcherStart();

                if (File.Exists(Settings.featureSettingsFile) == false)
                {
                    logger.Debug("File didn't get copied on install!");
                    Settings.SaveFeatureSettingsToJson(Settings.GetFeatures());
                }

                userSettings = new UserSettings();
                userSettings.LoadSettings();

                PowerManagement.updateAvailablePowerSchemes();
                Settings.setAllDppeSettings();

                logger.Debug("Count of EnabledEvent: " + Settings.GetFeatures().appFeatures.EnabledEvents.Count.ToString());
                logger.Debug("Calling AppChecks from OnStart");
                UpdateFeaturesBasedOnAppSettings();
                powerNotificationManager.RegisterPowerNotifications();
                logger.Info("Context Service Started");
            }

            catch (Exception e)
            {
                // Abort tears the hosts down without waiting for pending work, and nulling them
                // lets the next OnStart or shutdown skip them. The exception is not rethrown, so
                // OnStart returns normally.
                logger.Error("Context Service Stopped");
                logger.Debug(e.Message);
                this.WcfServiceAppHost?.Abort();
                this.WcfServiceHelperHost?.Abort();
                this.WcfServiceHelperHost = null;
                this.WcfServiceAppHost = null;
            }

        }

        /// <summary>
        /// The ServiceStopped error is dispatched while the WCF hosts are still open;
        /// TakeServiceShutdownActions closes them afterwards.
        /// </summary>
        protected override void OnStop()
        {
            logger.Debug("OnStop is triggered");
            ServiceDispatcher.Dispatch(new Error { ErrorType = ErrorType.ServiceStopped, Description = "Service has been stopped via Services Panel" }, FeatureType.Undefined);
            TakeServiceShutdownActions();
        }

        /// <summary>
        /// Same as OnStop with a different description, followed by the base shutdown handling.
        /// </summary>
        protected override void OnShutdown()
        {
            logger.Debug("Shutdown is triggered");
            ServiceDispatcher.Dispatch(new Error { ErrorType = ErrorType.ServiceStopped, Description = "System shutdown initiated, stopping service..." }, FeatureType.Undefined);
            TakeServiceShutdownActions();
            base.OnShutdown();
        }

        /// <summary>
        /// Saves the current user's feature settings first, then clears the OS state along with
        /// contextServiceActive and stops sensing. serviceExiting is set before the helper is
        /// killed and the watchers are stopped. The hosts are closed and nulled so a later OnStart
        /// or a second shutdown path does not close them again.
        /// </summary>
        private void TakeServiceShutdownActions()
        {
            userSettings?.SaveSettings(Settings.GetFeatures());
            setOsFeatureSetting(PowerSettings.GUID_DTT_CONTEXT_SERVICE_STATE, 0x00000000);
            contextServiceActive = false;
            sensingManager.StopSensing();
            processManager.serviceExiting = true;
            powerNotificationManager.UnregisterFromPowerNotifications();
            processManager.AppWatcherStop();
            processManager.KillHelper();
            processManager.DttWatcherStop();
            this.WcfServiceAppHost?.Close();
            this.WcfServiceAppHost = null;
            this.WcfServiceHelperHost?.Close();
            this.WcfServiceHelperHost = null;
            Application.Exit();
            logger.Info("WCF host closed");
            logger.Info("Context Service Stopped");
        }

        /// <summary>
        /// Runs on a watcher notification. Created turns sensing on and arms the uninstall watcher.
        /// Deleted turns sensing off only when MonitorApp is true and keeps it on otherwise, then
        /// arms the install watcher.
        /// </summary>
        private void AppFolderCreatedOrDeletedEvent(object sender, FileSystemEventArgs eventArgs)
        {
            try
            {
                logger.Debug("AppFolderCreatedOrDeletedEvent with ChangeType of " + eventArgs.ChangeType.ToString());
                if (eventArgs.ChangeType == WatcherChangeTypes.Created)
                {
                    logger.Debug("App installation detected, trying to enable features");
                    setOsFeatureSetting(PowerSettings.GUID_DTT_CONTEXT_SERVICE_STATE, 0x00000001);
                    contextServiceActive = true;
                    sensingManager.StartSensing();
                    appWatcher.AddAppUninstallWatcher(AppFolderCreatedOrDeletedEvent);
                }
                else if (eventArgs.ChangeType == WatcherChangeTypes.Deleted)
                {
                    logger.Debug("App uninstallation detected, trying to disable features");
                    if (Settings.GetFeatures().appFeatures.MonitorApp == true)
                    {
                        setOsFeatureSetting(PowerSettings.GUID_DTT_CONTEXT_SERVICE_STATE, 0x00000000);
                        contextServiceActive = false;
                        sensingManager.StopSensing();
                    }
                    else
                    {
                        logger.Debug("App disable overriden by MonitorApp!");
                        setOsFeatureSetting(PowerSettings.GUID_DTT_CONTEXT_SERVICE_STATE, 0x00000001);
                        contextServiceActive = true;
                        sensingManager.StartSensing();
                    }

                    appWatcher.AddAppInstallWatcher(AppFolderCreatedOrDeletedEvent);
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed so a failure in this callback does not
                // escape to the watcher's thread.
                logger.Error("Service App Watcher event error");
                logger.Debug(e.Message);
            }
        }

        /// <summary>
        /// Called on start, logon and unlock. If the app package folder exists, sensing starts, the
        /// app is launched through its protocol and the uninstall watcher is armed; otherwise
        /// MonitorApp decides, with true turning sensing off and false keeping it on. Example:
        /// MonitorApp false with no app folder leaves sensing running and arms the install watcher.
        /// </summary>
        private void UpdateFeaturesBasedOnAppSettings()
        {
            var features = Settings.GetFeatures();

            if (appWatcher.AppPackageFolderExists(features.appFeatures.AppName))
            {
                logger.Debug("Calling EnableFeatures from SessionLogon");
                sensingManager.StartSensing();
                setOsFeatureSetting(PowerSettings.GUID_DTT_CONTEXT_SERVICE_STATE, 0x00000001);
                contextServiceActive = true;
                processManager.LaunchAppUsingProtocol();
                appWatcher.AddAppUninstallWatcher(AppFolderCreatedOrDeletedEvent);
            }
            else
            {
                if (features.appFeatures.MonitorApp == true)
                {
                    setOsFeatureSetting(PowerSettings.GUID_DTT_CONTEXT_SERVICE_STATE, 0x00000000);
                    contextServiceActive = false;
                    sensingManager.StopSensing();
                }
                else
                {
                    logger.Debug("App state overridden by MonitorApp!");
                    sensingManager.StartSensing();
                    setOsFeatureSetting(PowerSettings.GUID_DTT_CONTEXT_SERVICE_STATE, 0x00000001);
                    contextServiceActive = true;
                }
                logger.Debug("Check if image ready: " + sensingManager.InImageReadyMode().ToString());
                appWatcher.AddAppInstallWatcher(AppFolderCreatedOrDeletedEvent);
            }
        }

        #region Component Designer generated code
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "Service for Context Sensing SDK";
        }


        #endregion
    }
}

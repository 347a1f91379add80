using System.Management;
using System.Threading;

namespace ContextService
{
    using System;
    using com.intel.context;
    using ContextService.Listeners;
    using ContextService.WcfService;
    using Microsoft.Win32;
    using Newtonsoft.Json;
    using com.intel.context.item;
    using com.intel.context.providers.voip;

    internal class SensingManager
    {
	    private static SensingManager sensingManager;
        internal Sensing sensing;

        internal ActivityListener sensorListener = new ActivityListener();
        private ManagementEventWatcher lyncProcessWatcher;
        private bool lyncProcessRunning = false;

        private bool voipProviderEnabled = false;
        private bool voipListenerEnabled = false;
        private Logger logger;

        private SensingManager()
        {
            this.logger = new Logger();
        }

        #region LyncProcessWatcher

        private void StartLyncProcessWatcher()
        {
            int quieryInterval = 5;
            string managementScope = @"\\.\root\CIMV2";

            // Matches lync.exe creation and deletion events, polled every 5 seconds, so a start or
            // exit can be seen up to that long after it happens.
            this.lyncProcessWatcher = new ManagementEventWatcher(managementScope, ContextService.processManager.GetProcessQuery("lync.exe", quieryInterval));
            this.lyncProcessWatcher.EventArrived += new EventArrivedEventHandler(LyncProcessChangedEvent);
            this.lyncProcessWatcher.Start();
            this.logger.Debug("Started Lync process watcher.");
        }

        private void StopLyncProcessWatcher()
        {
            this.lyncProcessWatcher.Stop();
            this.lyncProcessWatcher.Dispose();
        }
        #endregion

        #region Public Interface
        /// <summary>
        /// Lazy creation without a lock, so two first calls on different threads can each build an
        /// instance.
        /// </summary>
        public static SensingManager GetInstance()
        {
            if (sensingManager == null)
            {
                sensingManager = new SensingManager();
            }
            return sensingManager;
        }

        internal void StartSensing()
        {
            try
            {
                // Guarded on sensing so a repeated call does not create a second Sensing instance
                // or a second process watcher.
                if (this.sensing == null)
                {
                    this.logger.Debug("StartSensing");
                    this.sensing = new Sensing();
                    this.sensing.Start(null,false);
                    EnableVoipListenerAndProvider();
                    // Started last, so a failure in Sensing.Start or the VOIP setup leaves no
                    // watcher running; the catch below then logs and returns, leaving sensing set
                    // so a later call does nothing.
                    StartLyncProcessWatcher();
                }
            }
            catch (Exception e)
            {
                this.logger.Error("StartSensing failed.");
                this.logger.Debug(e.Message);
            }
        }
        
        internal void OnExitingModernStandby()
        {
            this.logger.Debug("On exiting modern standby");
        }

        internal void OnEnteringModernStandby()
        {
            this.logger.Debug("On entering modern standby");
        }
        #endregion

        #region Sensor APIs

        /// <summary>
        /// Runs on a WMI callback thread, not the caller's thread; any exception is caught and
        /// logged so the watcher keeps delivering events.
        /// </summary>
        private void LyncProcessChangedEvent(object sender, EventArrivedEventArgs e)
        {
            try
            {
                string className = e.NewEvent.ClassPath.ClassName;
                if (className.CompareTo("__InstanceCreationEvent") == 0)
                {
                    this.lyncProcessRunning = true;

                    this.logger.Debug("Detected lync process start!");

                    // re-init everything when lync restarts
                    DisableVoipListenerAndProvider();
                    // Restart order matters: tear down the old listener and provider first so the
                    // enable checks below see cleared flags and register fresh, then relaunch the
                    // helper before asking it to start the VOIP provider.
                    ContextService.processManager.StartHelper();
                    EnableVoipListenerAndProvider();
                }
                else if (className.CompareTo("__InstanceDeletionEvent") == 0)
                {
                    // Only the call-state power setting is reset here; the listener and provider
                    // stay enabled until the next Lync start re-initialises them.
                    this.lyncProcessRunning = false;

                    this.logger.Debug("Detected lync process end!");

                    // clear VoIP call data after lync exits
                    PowerManagement.setOsFeatureSetting(PowerSettings.GUID_DTT_USER_IN_CALL, 0);
                }
            }
            catch (Exception ex)
            {
                this.logger.Debug(ex.Message);
            }
        }
        #endregion
        #region HSTI-VOIP

        internal void EnableVoipListenerAndProvider()
        {
            // Both the listener and the provider are only turned on once Windows reports
            // IMAGE_STATE_COMPLETE; in audit or OOBE setup nothing is enabled, and a later Lync
            // start retries the same check.
            if(InImageReadyMode())
            {
                if (!IsVoipListenerEnabled())
                {
                    logger.Debug("Enabling VOIP Listener");
                    AddVoipListener();
                }else{
                    logger.Debug("VOIP listener already enabled.");
                }

                if (!IsVoipProviderEnabled()) 
                {
                    logger.Debug("Enabling VOIP Provider");
                    EnableVoipProvider();
                } else {
                    logger.Debug("VOIP provider already enabled.");
                }
            } else {
                logger.Debug("In audit/OOBE mode, do not enable features");
            }
        }

        private void DisableVoipListenerAndProvider()
        {
            // The same image-state gate applies on the way down, so flags set while setup was
            // complete stay set if the state later reads as not complete.
            if(InImageReadyMode())
            {
                if (IsVoipListenerEnabled())
                {
                    this.logger.Debug("Disabling VOIP Listener");
                    RemoveVoipListener();
                }else{
                    logger.Debug("VOIP listener already disabled.");
                }

                if (IsVoipProviderEnabled())
                {
                    this.logger.Debug("Disabling VOIP Provider");
                    DisableVoipProvider();
                }else{
                    logger.Debug("VOIP provider already disabled.");
                }
            } else {
                logger.Debug("In audit/OOBE mode, do not enable features");
            }
        }

        internal bool AddVoipListener()
        {
            this.sensing.AddContextTypeListener(ContextType.VOIP, this.sensorListener);
            this.logger.Debug("Sensor window added with : " + ContextType.VOIP);
            this.voipListenerEnabled = true;
            // Pauses 100 ms after registering before the provider is started.
            Thread.Sleep(100);
            return true;
        }

        internal void RemoveVoipListener()
        {
            try
            {
                // Goes through the singleton rather than this; sensing is null after StopSensing,
                // and the resulting exception is caught and logged.
                sensingManager.sensing.RemoveContextTypeListener(ContextType.VOIP, this.sensorListener);
                this.voipListenerEnabled = false;
            }
            catch (Exception e)
            {
                this.logger.Debug("Couldn't remove Voip listener! " + e.Message);
            }
        }

        internal void EnableVoipProvider()
        {
            try
            {
                // Without a helper handle the provider flag stays false, so the next Lync start or
                // StartSensing call tries again.
                if (HelperSensing.CallbackHelperHandle != null)
                {
                    VOIPOptions opts = new VOIPOptions();
                    // use default options
                    HelperSensing.CallbackHelperHandle.StartProvider(ContextType.VOIP.Identifier, JsonConvert.SerializeObject(opts));

                    this.logger.Debug("Start VOIP sensing on Helper");
                    // Set only after StartProvider returns; a throw leaves it false and is logged
                    // at debug level only.
                    this.voipProviderEnabled = true;
                }
                else
                {
                    this.logger.Error("Error communicating to helper to start voip");
                }
            }
            catch (System.Exception e)
            {
                this.logger.Debug("VOIP provider failed: " + e.Message);
            }
        }

        internal void DisableVoipProvider()
        {
            try
            {
                if (this.voipProviderEnabled)
                {
                    this.logger.Info("Disabling VOIP in Helper process");
                    HelperSensing.CallbackHelperHandle?.StopProvider(ContextType.VOIP.Identifier);
                    this.logger.Info("VOIP in Helper process Disabled Successfully");
                }
            }
            catch (Exception e)
            {
                this.logger.Error("Error stopping voip");
                this.logger.Debug(e.Message);
            }

            // The flag is cleared even when StopProvider throws or no helper handle exists, so the
            // next enable always attempts a fresh StartProvider.
            this.voipProviderEnabled = false;
        }

        internal void StopSensing()
        {
            try
            {
                // Teardown order: disable VOIP while sensing still exists, then stop sensing, then
                // stop the watcher.
                if (this.sensing != null)
                {
                    DisableVoipListenerAndProvider();

                    this.sensing.Stop();
                    this.sensing = null;

                    // tear down the Lync process watcher.
                    StopLyncProcessWatcher();

                    this.logger.Info("Context Sensing Stopped");
                }
            }
            catch (Exception e)
            {
                this.logger.Error("StopSensing failed");
                this.logger.Debug(e.Message);
            }
        }

        internal bool IsVoipListenerEnabled()
        {
            return this.voipListenerEnabled;
        }
        internal bool IsVoipProviderEnabled()
        {
            return this.voipProviderEnabled;
        }
        internal bool IsLyncProcessRunning()
        {
            return this.lyncProcessRunning;
        }
        #endregion
        #region Helpers
        internal bool InImageReadyMode()
        {
            // registry: HKLM\Software\Microsoft\Windows\CurrentVersion\Setup\State
            // Value name: ImageState
            // Value data: IMAGE_STATE_COMPLETE
            this.logger.Debug("Checking reg key");
            string imageComplete = "IMAGE_STATE_COMPLETE";
            string regKeyValue = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Setup\State";
            string valueName = "ImageState";
            string imageStateValue = Registry.GetValue(regKeyValue, valueName, default(object))?.ToString();
            this.logger.Debug("Image state: " + imageStateValue);
            // A missing key or value gives null, which never matches, so the method returns false.
            return (imageStateValue == imageComplete);
        }
        #endregion
    }
}

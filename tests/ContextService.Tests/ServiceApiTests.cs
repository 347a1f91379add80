/*
 * Calls the service's remote-facing parts the way a client, the helper process and the service
 * manager would. It covers RemoteSensing options and status queries, ServiceDispatcher delivery to
 * callbacks, HelperSensing events and connections, session changes and stop on ContextService, and
 * the installer's settings. Callbacks live in static fields on RemoteSensing and HelperSensing, so
 * each test assigns the ones it needs and HostTest clears them again. Non-public handlers such as
 * OnStop and OnSessionChange are reached by reflection through Call. Results are read back from
 * recorded callbacks, the settings JSON and the WMI JSON files in the host folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceProcess;
using ContextService.Dispatcher;
using ContextService.WcfService;
using com.intel.context.item;
using com.intel.context.providers.away;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ContextService.Tests
{
    /// <summary>
    /// The jobs that come through the pipes, the sessions and the installer, with the tests
    /// standing in for the client application, the helper and the service manager.
    /// </summary>
    public class ServiceApiTests : HostTest
    {
        /// <summary>
        /// Records every success, event and error the service sends; each test assigns it to the
        /// static callback slots it exercises.
        /// </summary>
        private readonly RecordingClient client = new RecordingClient();

        /// <summary>
        /// Throws CommunicationObjectAbortedException from every callback, as an aborted client
        /// channel would, so a test can check that dispatch survives a dead client.
        /// </summary>
        private class ThrowingClient : IRemoteSensingCallback
        {
            public void OnSuccess(object state) { throw new CommunicationObjectAbortedException(); }

            public void OnEvent(object ExtMonitorEvent) { throw new CommunicationObjectAbortedException(); }

            public void OnError(FeatureType featureType, object state) { throw new CommunicationObjectAbortedException(); }
        }

        /// <summary>
        /// Finds a non-public instance method by name; GetMethod throws AmbiguousMatchException
        /// when several overloads share the name, and a missing name leaves null, so the call
        /// throws NullReferenceException.
        /// </summary>
        private static object Call(object target, string method, params object[] args)
        {
            return target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
        }

        private static void SessionChange(ContextService service, SessionChangeReason reason)
        {
            // SessionChangeDescription has no public constructor, so its non-public (reason,
            // session id) constructor is found by reflection and called with session 1.
            var change = (SessionChangeDescription)typeof(SessionChangeDescription).GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(SessionChangeReason), typeof(int) }, null)
                .Invoke(new object[] { reason, 1 });
            Call(service, "OnSessionChange", change);
        }

        /// <summary>
        /// Returns the AC value of one power setting from the Win32_PowerSettingDataIndex JSON,
        /// from the entry whose InstanceID contains AC\{guid}; Single throws if none or several
        /// match.
        /// </summary>
        private string PowerSetting(Guid setting)
        {
            return JArray.Parse(ReadHost("wmi/Win32_PowerSettingDataIndex.json"))
                .Single(index => ((string)index["InstanceID"]).Contains("AC\\{" + setting + "}"))["SettingIndexValue"].ToString();
        }

        [Fact]
        public void SetOptionAppliesEachFeatureType()
        {
            SensingManager.GetInstance().StartSensing();
            UseSettings(f => f.NLoPFeatures.NLoPEnabled = false);
            // Each SetOption reply goes to its feature's callback, so pointing all four at one
            // client gathers the replies in call order.
            RemoteSensing.WOAnearContextListenerCallback = client;
            RemoteSensing.NoLPContextListenerCallback = client;
            RemoteSensing.AdaptiveDimmingContextListenerCallback = client;
            RemoteSensing.ApplicationContextListenerCallback = client;
            var remoteSensing = new RemoteSensing();

            // Turning WOA off globally both writes the settings file and disables the near
            // feature, as the first two assertions check.
            remoteSensing.SetOption(FeatureType.WAKE, "WOAEnabled", false, SettingsAccessType.GLOBAL);
            remoteSensing.SetOption(FeatureType.NOLOCKONPRESENCE, "WaitInterval", 0, SettingsAccessType.LOCAL);
            remoteSensing.SetOption(FeatureType.ADAPTIVEDIMMING, "DisengagedDimTarget", 30, SettingsAccessType.LOCAL);
            // EnabledEvents arrives as a JSON array string and is stored as a string array.
            remoteSensing.SetOption(FeatureType.APPLICATION, "EnabledEvents", "[\"WalkAwayLock\"]", SettingsAccessType.LOCAL);
            // Repeating the same DisengagedDimTarget is answered with NO_CHANGE, not
            // ENABLE_SUCCESS, which is the fifth expected status.
            remoteSensing.SetOption(FeatureType.ADAPTIVEDIMMING, "DisengagedDimTarget", 30, SettingsAccessType.LOCAL);

            Assert.False(SensingManager.GetInstance().IsNearFeatureEnabled());
            Assert.False((bool)JObject.Parse(File.ReadAllText(Settings.featureSettingsFile))["wakeFeatures"]["WOAEnabled"]);
            Assert.Equal(0, Settings.features.NLoPFeatures.WaitInterval);
            Assert.Equal(30, Settings.features.adaptiveDimmingFeatures.DisengagedDimTarget);
            Assert.Equal(new[] { "WalkAwayLock" }, Settings.features.appFeatures.EnabledEvents);
            // Each reply is the integer value of a ResponseStatus in text form, one per SetOption
            // call.
            Assert.Equal(new[] { ResponseStatus.DISABLE_SUCCESS, ResponseStatus.ENABLE_SUCCESS, ResponseStatus.ENABLE_SUCCESS, ResponseStatus.ENABLE_SUCCESS, ResponseStatus.NO_CHANGE }.Select(status => ((int)status).ToString()),
                client.Successes);
        }

        [Fact]
        public void HumanPresenceStatusAnswersEachType()
        {
            var remoteSensing = new RemoteSensing();
            // With sensorStatus cleared by HostTest, the sensor view is INVALID.
            Assert.Equal(HumanPresenceStatus.INVALID, (HumanPresenceStatus)int.Parse((string)remoteSensing.GetHumanPresenceStatus(HumanPresenceStatusType.SENSOR)));
            // An Away proximity reading makes the sensor view NOT_PRESENT, and the DimInProgress
            // lock state makes the policy view DISENGAGED.
            SensorStatus.sensorStatus[ContextType.PROXIMITY] = PresenceState.Away;
            WalkAwayLock.GetInstance().sysLockingState = WalkAwayLock.LockingState.DimInProgress;

            Assert.Equal(HumanPresenceStatus.NOT_PRESENT, (HumanPresenceStatus)int.Parse((string)remoteSensing.GetHumanPresenceStatus(HumanPresenceStatusType.SENSOR)));
            Assert.Equal(HumanPresenceStatus.DISENGAGED, (HumanPresenceStatus)int.Parse((string)remoteSensing.GetHumanPresenceStatus(HumanPresenceStatusType.POLICY)));
            // A Present user-interaction reading makes the platform view ENGAGED, even though
            // proximity still says Away.
            SensorStatus.sensorStatus[ContextType.USER_INTERACTION] = PresenceState.Present;
            Assert.Equal(HumanPresenceStatus.ENGAGED, (HumanPresenceStatus)int.Parse((string)remoteSensing.GetHumanPresenceStatus(HumanPresenceStatusType.PLATFORM)));
        }

        [Fact]
        public void StaleClientIsLoggedNotFatal()
        {
            UseSettings(f => { });
            // The test passes if none of the three Dispatch overloads (event, error, response)
            // lets the client's exception escape.
            RemoteSensing.WALawayContextListenerCallback = new ThrowingClient();
            ServiceDispatcher.Dispatch(EventType.EVENT_WAL, ServiceDispatcher.ContextType.AWAY);
            ServiceDispatcher.Dispatch(new Error { ErrorType = ErrorType.EnableError, Description = "x" }, FeatureType.LOCK);
            ServiceDispatcher.Dispatch(FeatureType.LOCK, ResponseStatus.NO_CHANGE);
        }

        [Fact]
        public void HelperCallStateSetsTheInCallSetting()
        {
            // A single power plan is listed, so updateAvailablePowerSchemes has a scheme to hold
            // the in-call setting.
            WriteWmi("Win32_PowerPlan", "[{\"InstanceID\":\"Microsoft:PowerPlan\\\\{381b4222-f694-41f0-9685-ff5bb260df2e}\"}]");
            PowerManagement.updateAvailablePowerSchemes();
            var helperSensing = new HelperSensing();
            // Builds a VOIP event with a connected call and leaves the last status value open;
            // Busy sets the in-call setting to 1 and Free sets it back to 0.
            string voip = "{\"type\":\"" + ContextType.VOIP.Identifier + "\",\"VOIPCallStatus\":" + (int)com.intel.context.providers.voip.CallStatus.Connected + ",\"LyncStatus\":";

            helperSensing.OnEvent(voip + (int)com.intel.context.providers.voip.LyncStatus.Busy + "}");
            Assert.Equal("1", PowerSetting(PowerSettings.GUID_DTT_USER_IN_CALL));
            helperSensing.OnEvent(voip + (int)com.intel.context.providers.voip.LyncStatus.Free + "}");
            Assert.Equal("0", PowerSetting(PowerSettings.GUID_DTT_USER_IN_CALL));
        }

        [Fact]
        public void HelperConnectionStartsVoipUnlessRunningUntilItsChannelCloses()
        {
            var helperSensing = new HelperSensing();
            var helper = new HelperChannel();
            // The scope makes helper the current OperationContext's channel, which
            // ConnectToService keeps as CallbackHelperHandle.
            using (new OperationContextScope(new OperationContext(helper)))
            {
                helperSensing.ConnectToService();
            }
            Assert.Same(helper, HelperSensing.CallbackHelperHandle);
            // The first connection turns off output batching and, because VOIP is not yet running,
            // asks the helper to start the VOIP provider.
            Assert.False(helper.AllowOutputBatching);
            Assert.True(helper.Called("StartProvider " + ContextType.VOIP.Identifier));

            // With VOIP already enabled, a second connection must not ask for another start.
            SensingManager.GetInstance().EnableVoipProvider();
            var second = new HelperChannel();
            using (new OperationContextScope(new OperationContext(second)))
            {
                helperSensing.ConnectToService();
            }
            Assert.False(second.Called("StartProvider"));
            // Closing the older channel leaves the newer one as the handle, and closing the
            // current one clears it to null.
            helper.Close();
            Assert.Same(second, HelperSensing.CallbackHelperHandle);
            second.Close();
            Assert.Null(HelperSensing.CallbackHelperHandle);
            // VOIP is turned back off because SensingManager is shared with later tests.
            SensingManager.GetInstance().DisableVoipProvider();
        }

        [Fact]
        public void HelperErrorsReachTheLockClient()
        {
            UseSettings(f => { });
            RemoteSensing.WALawayContextListenerCallback = client;
            var helperSensing = new HelperSensing();
            // A provider failure reported by the helper is not forwarded to the lock client, while
            // other helper errors are.
            helperSensing.OnError("Provider " + ContextType.VOIP.Identifier + " failed");
            Assert.Empty(client.Errors);
            helperSensing.OnError("Helper lost its session");
            // Called here with no OperationContext scope, ConnectToService reports a connection
            // error to the same client.
            helperSensing.ConnectToService();
            // Each error value is JSON whose Description holds the message, in call order.
            Assert.Equal(new[] { "Helper lost its session", "Error in connecting to the service from helper process" },
                client.Errors.Select(error => (string)JObject.Parse(error.Value)["Description"]));

        }

        [Fact]
        public void SessionEventsLoadTheUsersSettingsStartTheHelperAndStopSensing()
        {
            File.WriteAllText(Path.Combine(Host, "session"), "");
            // The global file sets PreDimInterval to 1111 and the user's own file sets 4321, so
            // after loading globals only logon can bring in 4321.
            UseSettings(f => f.lockFeatures.PreDimInterval = 1111);
            var userSettings = new UserSettings();
            var mine = new Features();
            mine.lockFeatures.PreDimInterval = 4321;
            userSettings.SaveSettings(mine);
            Settings.LoadFeatureSettingsFromJson(null);
            var service = new ContextService(new string[0]);

            // Logon must apply the user's settings, start sensing and launch the helper, which
            // then appears in processes.log.
            SessionChange(service, SessionChangeReason.SessionLogon);
            Assert.Equal(4321, Settings.features.lockFeatures.PreDimInterval);
            Assert.NotNull(SensingManager.GetInstance().sensing);
            Assert.Contains(Processes.ProcessManager.HelperName + ".exe", ReadHost("processes.log"));

            // Logoff stops sensing, which leaves sensing null.
            SessionChange(service, SessionChangeReason.SessionLogoff);
            Assert.Null(SensingManager.GetInstance().sensing);
        }

        [Fact]
        public void StopTellsTheClientThenTearsDown()
        {
            // A power plan is listed so the service state setting has a scheme to be written to on
            // stop.
            WriteWmi("Win32_PowerPlan", "[{\"InstanceID\":\"Microsoft:PowerPlan\\\\{381b4222-f694-41f0-9685-ff5bb260df2e}\"}]");
            UseSettings(f => { });
            RemoteSensing.WALawayContextListenerCallback = client;
            var service = new ContextService(new string[0]);
            SensingManager.GetInstance().StartSensing();
            ContextService.processManager.GetInitialDttStatus();
            // OnStop must send the client a ServiceStopped error as its first error, stop sensing,
            // mark the process manager as exiting and write 0 to the service state setting.
            Call(service, "OnStop");

            Assert.Equal((int)ErrorType.ServiceStopped, (int)JObject.Parse(client.Errors.First().Value)["ErrorType"]);
            Assert.Null(SensingManager.GetInstance().sensing);
            Assert.True(ContextService.processManager.serviceExiting);
            Assert.Equal("0", PowerSetting(PowerSettings.GUID_DTT_CONTEXT_SERVICE_STATE));
        }

        [Fact]
        public void InstallerInstallsADelayedAutomaticLocalSystemService()
        {
            // Checks what the installer registers: one process installer running as LocalSystem
            // and one service installer set to start automatically with delayed start.
            var installer = new ProjectInstaller();
            var process = installer.Installers.OfType<ServiceProcessInstaller>().Single();
            var service = installer.Installers.OfType<ServiceInstaller>().Single();
            Assert.Equal(ServiceAccount.LocalSystem, process.Account);
            Assert.Equal("IntelContextService", service.ServiceName);
            Assert.Equal(ServiceStartMode.Automatic, service.StartType);
            Assert.True(service.DelayedAutoStart);
        }
    }
}

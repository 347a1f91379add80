/*
 * Runs the service's sensor-, power- and process-driven jobs end to end: each test writes sensor
 * files, WMI class files or other files under the host folder, starts sensing, applies settings
 * through UseSettings and then polls with WaitUntil until the effect shows. Effects are read back
 * as the brightness in WmiMonitorBrightness.json, as event codes the recording client collected,
 * as call texts the recording helper saw, or as state held by the service's GetInstance objects
 * and static members. The constructor installs both recorders as the service's callbacks and seeds
 * one monitor at brightness 80, which every dimming test compares against. Process tests copy
 * /bin/sleep under a chosen name so the process list reports that name.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using com.intel.context.item;
using com.intel.context.providers.proximity;
using ContextService.Listeners;
using ContextService.WcfService;
using Xunit;

namespace ContextService.Tests
{
    /// <summary>
    /// The sensor-driven jobs, run from readings written into the host folder.
    /// </summary>
    public class JobTests : HostTest
    {
        /// <summary>
        /// Collects the event codes the service sends, as strings, in Events; the constructor
        /// installs it as the walk-away callback, and single tests add it as other callbacks.
        /// </summary>
        private readonly RecordingClient client = new RecordingClient();
        /// <summary>
        /// Records each helper call as text, such as "DoUserStandbyOrLock True", which Called looks
        /// for; Calls is cleared where earlier calls must not count.
        /// </summary>
        private readonly RecordingHelper helper = new RecordingHelper();

        public JobTests()
        {
            // Seeds one monitor at brightness 80. ManagementObject.InvokeMethod changes every
            // WmiMonitorBrightness instance whose InstanceName matches the method object's, so the
            // methods class on the next line must carry the same DISPLAY1 for a brightness call to
            // reach this file.
            WriteWmi("WmiMonitorBrightness", "[{\"InstanceName\":\"DISPLAY1\",\"CurrentBrightness\":80}]");
            WriteWmi("WmiMonitorBrightnessMethods", "[{\"InstanceName\":\"DISPLAY1\"}]");
            RemoteSensing.WALawayContextListenerCallback = client;
            HelperSensing.CallbackHelperHandle = helper;
        }

        /// <summary>
        /// -1 while the stand-in is writing the file.
        /// </summary>
        private int Brightness()
        {
            try
            {
                return (int)Newtonsoft.Json.Linq.JArray.Parse(ReadHost("wmi/WmiMonitorBrightness.json"))[0]["CurrentBrightness"];
            }
            catch (Newtonsoft.Json.JsonException)
            {
                // -1 never equals a brightness a test waits for, so WaitUntil simply reads the
                // file again.
                return -1;
            }
        }

        /// <summary>
        /// Sets up a walk-away: sensing is started, the lock settings are applied, and a reading
        /// with Fusion 0, meaning nobody present, is passed straight to the listener without going
        /// through the sensor files.
        /// </summary>
        private void StartAway(int lockAfterDimInterval)
        {
            SensingManager.GetInstance().StartSensing();
            UseSettings(f =>
            {
                f.lockFeatures.PreDimInterval = 100;
                f.lockFeatures.DimmingInterval = 0;
                // With the 80 seeded in the constructor, this target leads to the 40 the tests
                // wait for, half the starting brightness.
                f.lockFeatures.NotPresentDimTarget = 50;
                f.lockFeatures.LockAfterDimInterval = lockAfterDimInterval;
                f.lockFeatures.PlaySoundOnLock = "beep";
                // Wake-on-approach and the presence power request are off, so only the walk-away
                // job reacts to the reading.
                f.wakeFeatures.WOAEnabled = false;
                f.NLoPFeatures.NLoPEnabled = false;
            });
            new HumanPresenceListener().onSuccess(new ProximityItem { ContextType = ContextType.PROXIMITY, Proximity = new Proximity { Fusion = 0 } });
        }

        [Fact]
        public void WalkAwayDimsThenLocks()
        {
            // 1500 leaves a window after the dimming in which the state is still LockInProgress,
            // which the next assertion relies on.
            StartAway(1500);
            WaitUntil(() => Brightness() == 40);
            Assert.Equal(WalkAwayLock.LockingState.LockInProgress, WalkAwayLock.GetInstance().sysLockingState);
            WaitUntil(() => WalkAwayLock.GetInstance().sysLockingState == WalkAwayLock.LockingState.Locked);
            Assert.Contains(((int)EventType.EVENT_WAL).ToString(), client.Events);
            Assert.True(helper.Called("SendCommand urn:x-intel:context:command:soundplay:beep"));
            Assert.True(helper.Called("DoUserStandbyOrLock True"));
            Assert.Equal("off\n", ReadHost("display"));
        }

        [Fact]
        public void DisplayThatStaysOnStillLocks()
        {
            // A directory at the path of the display file makes writing that file fail; the test
            // checks that the lock still comes.
            Directory.CreateDirectory(Path.Combine(Host, "display"));
            StartAway(500);
            WaitUntil(() => helper.Called("DoUserStandbyOrLock True"));
            Assert.Equal(WalkAwayLock.LockingState.Locked, WalkAwayLock.GetInstance().sysLockingState);
        }

        [Fact]
        public void ReturningBeforeTheLockRestoresTheBrightness()
        {
            // 60000 puts the lock far beyond the test's waits, so only the return of the user can
            // end the walk-away.
            StartAway(60000);
            WaitUntil(() => Brightness() == 40);
            // Fusion 1 is presence again, which should bring back the 80 from before the dimming.
            new HumanPresenceListener().onSuccess(new ProximityItem { ContextType = ContextType.PROXIMITY, Proximity = new Proximity { Fusion = 1 } });
            WaitUntil(() => Brightness() == 80);
            Assert.Equal(WalkAwayLock.LockingState.WaitTime, WalkAwayLock.GetInstance().sysLockingState);
            Assert.Empty(client.Events.Where(e => e == ((int)EventType.EVENT_WAL).ToString()));
        }

        [Fact]
        public void UserInputKeepsTheSessionUnlocked()
        {
            // The input file exists before sensing starts; with it the service stays in WaitTime
            // and never dims.
            File.WriteAllText(Path.Combine(Host, "input"), "");
            StartAway(1000);
            WaitUntil(() => WalkAwayLock.GetInstance().sysLockingState == WalkAwayLock.LockingState.WaitTime);
            // 1500 exceeds the pre-dim and lock-after-dim settings together (100 + 1000), so any
            // dimming or lock would have shown by now.
            Thread.Sleep(1500);
            Assert.Equal(80, Brightness());
            Assert.NotEqual(WalkAwayLock.LockingState.Locked, WalkAwayLock.GetInstance().sysLockingState);
        }

        [Fact]
        public void DisplayPowerRequestKeepsTheSessionUnlocked()
        {
            // One display power request line is enough to keep the session in WaitTime without
            // dimming.
            File.WriteAllText(Path.Combine(Host, "power_requests"), "DISPLAY C:\\Program Files\\Player\\player.exe\n");
            StartAway(1000);
            WaitUntil(() => WalkAwayLock.GetInstance().sysLockingState == WalkAwayLock.LockingState.WaitTime);
            Assert.Equal(80, Brightness());
        }

        private Process StartProcess(string name)
        {
            // Linux names a process after the file it runs, and Win32_Process reads that name from
            // /proc/<pid>/comm, so the service sees a process called name; comm keeps at most 15
            // characters, so longer names would be cut.
            string program = Path.Combine(Host, name);
            File.Copy("/bin/sleep", program);
            // The copy runs sleep 30, so it lives 30 seconds unless the test kills it first.
            return Process.Start(new ProcessStartInfo(program, "30") { UseShellExecute = false });
        }

        [Fact]
        public void ApproachDispatchesTheWakeEvent()
        {
            // The wake event goes to its own callback, so the recorder is installed there too.
            RemoteSensing.WOAnearContextListenerCallback = client;
            // Written before sensing starts: Sensor takes the file's content as its baseline when
            // DataUpdated gets its first handler and raises no event for it.
            WriteSensor("HumanApproach", "SENSOR_DATA_TYPE_HUMAN_APPROACH=true\n");
            SensingManager.GetInstance().StartSensing();
            UseSettings(f => f.lockFeatures.WALEnabled = false);
            WaitUntil(() => client.Events.Contains(((int)EventType.EVENT_WOA).ToString()));
        }

        [Fact]
        public void LowBatteryTurnsApproachSensingOffAndAcPowerOn()
        {
            WriteSensor("HumanApproach", "SENSOR_DATA_TYPE_HUMAN_APPROACH=false\n");
            // Status 1 with 10 of run time is the low-battery reading that must turn approach
            // sensing off.
            WriteWmi("Win32_Battery", "[{\"BatteryStatus\":1,\"EstimatedRunTime\":10}]");
            SensingManager sensingManager = SensingManager.GetInstance();
            sensingManager.StartSensing();
            UseSettings(f => f.lockFeatures.WALEnabled = false);
            WaitUntil(() => !sensingManager.IsHumanApproachProviderEnabled());
            // Status 2 is the AC-power reading that must turn approach sensing back on.
            WriteWmi("Win32_Battery", "[{\"BatteryStatus\":2,\"EstimatedRunTime\":71582788}]");
            WaitUntil(() => sensingManager.IsHumanApproachProviderEnabled());
        }

        [Fact]
        public void PresenceHoldsADisplayPowerRequestUntilAbsence()
        {
            // SensorDataReport.Parse gives true as a bool and 1 as a double.
            WriteSensor("HumanProximity", "SENSOR_DATA_TYPE_HUMAN_PRESENCE=true\nSENSOR_DATA_TYPE_PRESENCE_FUSION=1\n");
            WriteWmi("Win32_Battery", "[{\"BatteryStatus\":6,\"EstimatedRunTime\":71582788}]");
            SensingManager.GetInstance().StartSensing();
            UseSettings(f =>
            {
                f.lockFeatures.WALEnabled = false;
                f.wakeFeatures.WOAEnabled = false;
                // The clear after absence must come within the 3000 ms allowed to the last wait,
                // with WaitInterval set to 300 here.
                f.NLoPFeatures.WaitInterval = 300;
            });
            WaitUntil(() => helper.Called("SendCommand urn:x-intel:context:command:powerrequest:create"));
            WriteSensor("HumanProximity", "SENSOR_DATA_TYPE_HUMAN_PRESENCE=false\nSENSOR_DATA_TYPE_PRESENCE_FUSION=0\n");
            WaitUntil(() => helper.Called("SendCommand urn:x-intel:context:command:powerrequest:clear"), 3000);
        }

        /// <summary>
        /// No lock on presence alone, on AC power, holding the request for a person present.
        /// </summary>
        private void HoldPresencePowerRequest()
        {
            WriteSensor("HumanProximity", "SENSOR_DATA_TYPE_HUMAN_PRESENCE=true\n");
            WriteWmi("Win32_Battery", "[{\"BatteryStatus\":6,\"EstimatedRunTime\":71582788}]");
            SensingManager.GetInstance().StartSensing();
            UseSettings(f =>
            {
                f.lockFeatures.WALEnabled = false;
                f.wakeFeatures.WOAEnabled = false;
            });
            WaitUntil(() => helper.Called("SendCommand urn:x-intel:context:command:powerrequest:create"));
        }

        [Fact]
        public void ProximityErrorClearsThePowerRequest()
        {
            HoldPresencePowerRequest();
            // "unreadable" parses as neither bool nor number, so the report holds it as a string;
            // the field count also goes from one to two, which alone makes Sensor raise
            // DataUpdated.
            WriteSensor("HumanProximity", "SENSOR_DATA_TYPE_HUMAN_PRESENCE=true\nSENSOR_DATA_TYPE_PRESENCE_FUSION=unreadable\n");
            WaitUntil(() => helper.Called("SendCommand urn:x-intel:context:command:powerrequest:clear"));
        }

        [Fact]
        public void LowBatteryClearsThePowerRequestWhenNotAllowedOnBattery()
        {
            WriteSensor("HumanProximity", "SENSOR_DATA_TYPE_HUMAN_PRESENCE=false\n");
            WriteWmi("Win32_Battery", "[{\"BatteryStatus\":6,\"EstimatedRunTime\":71582788}]");
            SensingManager.GetInstance().StartSensing();
            UseSettings(f =>
            {
                f.lockFeatures.WALEnabled = false;
                f.wakeFeatures.WOAEnabled = false;
                f.NLoPFeatures.EnableOnBattery = false;
            });
            // Presence comes after the first battery reading, as a change of the sensor.
            Thread.Sleep(300);
            WriteSensor("HumanProximity", "SENSOR_DATA_TYPE_HUMAN_PRESENCE=true\n");
            WaitUntil(() => helper.Called("SendCommand urn:x-intel:context:command:powerrequest:create"));
            // Status 1 puts the machine on battery, where EnableOnBattery false must make the
            // service clear the request.
            WriteWmi("Win32_Battery", "[{\"BatteryStatus\":1,\"EstimatedRunTime\":120}]");
            WaitUntil(() => helper.Called("SendCommand urn:x-intel:context:command:powerrequest:clear"));
        }

        [Fact]
        public void ExternalMonitorEventWaitsForAValidLidMode()
        {
            // Lid mode 5 is outside the valid list, which gets only 1 below, and hinge angle 30 is
            // outside the one range 90 to 180, so the external monitor event is held back.
            WriteSensor("Lid", "SENSOR_DATA_TYPE_LID_MODE=5\n");
            WriteSensor("Hinge", "SENSOR_DATA_TYPE_HINGE_ANGLE=30\n");
            // Two active displays, which the final assertion expects to count as an external
            // monitor connected.
            WriteWmi("WmiMonitorBasicDisplayParams", "[{\"Active\":true},{\"Active\":true}]");
            SensingManager.GetInstance().StartSensing();
            UseSettings(f =>
            {
                f.lockFeatures.ValidLidModeList.Add(1);
                f.lockFeatures.ValidHingeAngleRangeList.Add(new System.Collections.Generic.List<int> { 90, 180 });
                f.wakeFeatures.WOAEnabled = false;
                f.NLoPFeatures.NLoPEnabled = false;
            });
            // The held display information shows the event was seen and put off rather than lost.
            WaitUntil(() => SensorStatus.DelayedDisplayInformationItem != null);
            Assert.DoesNotContain(((int)EventType.EVENT_EXTERNAL_MONITOR).ToString(), client.Events);
            // Lid mode 1 is in the valid list, and this change of the sensor file releases the
            // held event.
            WriteSensor("Lid", "SENSOR_DATA_TYPE_LID_MODE=1\n");
            WaitUntil(() => client.Events.Contains(((int)EventType.EVENT_EXTERNAL_MONITOR).ToString()));
            Assert.True(SensorStatus.externalMonitorConnected);
        }

        [Fact]
        public void LyncStartReinitialisesVoipAndItsExitClearsTheCallSetting()
        {
            Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Setup\State", "ImageState", "IMAGE_STATE_COMPLETE");
            // The C# text \\\\ becomes \\ in the JSON, which decodes to one backslash, so
            // InstanceID reads Microsoft:PowerPlan\ followed by the braced GUID.
            WriteWmi("Win32_PowerPlan", "[{\"InstanceID\":\"Microsoft:PowerPlan\\\\{381b4222-f694-41f0-9685-ff5bb260df2e}\"}]");
            PowerManagement.updateAvailablePowerSchemes();
            SensingManager.GetInstance().StartSensing();
            // Calls made while sensing started are dropped, so only a restart caused by the Lync
            // process can satisfy the next waits.
            helper.Calls.Clear();
            Process lync = StartProcess("lync.exe");
            // The longer wait leaves time for the process watcher, which only looks at the process
            // list every WITHIN seconds.
            WaitUntil(() => helper.Called("StopProvider " + ContextType.VOIP.Identifier), 15000);
            WaitUntil(() => helper.Called("StartProvider " + ContextType.VOIP.Identifier));
            lync.Kill();
            lync.WaitForExit();
            // The call setting is written through ManagementObject.Put, so once Lync exits it
            // shows up in the class file by its GUID.
            WaitUntil(() => ReadHost("wmi/Win32_PowerSettingDataIndex.json").Contains(PowerSettings.GUID_DTT_USER_IN_CALL.ToString()), 15000);
        }

        [Fact]
        public void StandbyAfterTheFirstNotificationClearsThePowerRequest()
        {
            HoldPresencePowerRequest();
            var powerNotificationManager = new PowerNotificationManager(new ContextService(new string[0]));
            powerNotificationManager.RegisterPowerNotifications();
            try
            {
                // ManagementEventWatcher raises only entries added after the count it saw at
                // Start, so each later write repeats the earlier events and adds one at the end.
                WriteWmi("Win32_PowerManagementEvent", "[{\"EventType\":4}]");
                WaitUntil(() => ContextService.InModernStandby());
                // EventType 7 after the 4 takes the service out of modern standby, as the wait
                // shows, without clearing the request.
                WriteWmi("Win32_PowerManagementEvent", "[{\"EventType\":4},{\"EventType\":7}]");
                WaitUntil(() => !ContextService.InModernStandby());
                Assert.False(helper.Called("SendCommand urn:x-intel:context:command:powerrequest:clear"));
                // The second 4, a standby after the first notification, is the one that must clear
                // the request.
                WriteWmi("Win32_PowerManagementEvent", "[{\"EventType\":4},{\"EventType\":7},{\"EventType\":4}]");
                WaitUntil(() => helper.Called("SendCommand urn:x-intel:context:command:powerrequest:clear"));
            }
            finally
            {
                // Runs even when a wait times out.
                powerNotificationManager.UnregisterFromPowerNotifications();
                new ContextService(new string[0]).OnExitingConnectedStandby();
            }
        }

        [Fact]
        public void AppFolderTurnsSensingOnAndItsRemovalOff()
        {
            // A relative path, so the folder is made in the test's current directory.
            string appFolder = Path.Combine("WindowsApps", "ContextApp_1.0.0.0_x64");
            UseSettings(f => f.appFeatures.MonitorApp = true);
            var service = new ContextService(new string[0]);
            // The method is private, so it is called through reflection; sensing is still off
            // after it because the app folder doesn't exist yet.
            typeof(ContextService).GetMethod("UpdateFeaturesBasedOnAppSettings", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, null);
            Assert.Null(SensingManager.GetInstance().sensing);
            try
            {
                Directory.CreateDirectory(appFolder);
                WaitUntil(() => SensingManager.GetInstance().sensing != null && ContextService.contextServiceActive);
                Thread.Sleep(1000);
                Directory.Delete(appFolder);
                WaitUntil(() => SensingManager.GetInstance().sensing == null && !ContextService.contextServiceActive);
            }
            finally
            {
                // Removes the folder when a wait failed before the test deleted it.
                if (Directory.Exists(appFolder))
                {
                    Directory.Delete(appFolder);
                }
            }
        }

        [Fact]
        public void DttStatusReachesTheApplicationClient()
        {
            RemoteSensing.ApplicationContextListenerCallback = client;
            // No DTT process runs yet, so the DttUnavailable code must be the only event recorded.
            ContextService.processManager.GetInitialDttStatus();
            Process dtt = null;
            try
            {
                Assert.Equal(((int)ErrorType.DttUnavailable).ToString(), client.Events.Single());
                // A sleep copy named after the DTT process lets the watcher see it start.
                dtt = StartProcess(Processes.ProcessManager.DttProcessName);
                WaitUntil(() => client.Events.Contains(((int)EventType.EVENT_DTT_STARTED).ToString()), 15000);
            }
            finally
            {
                // Stops the watcher and the process even when a wait fails.
                ContextService.processManager.DttWatcherStop();
                dtt?.Kill();
                dtt?.WaitForExit();
            }
        }
    }
}

/*
 * Drives the service's option calls and its away-to-lock path. A RecordingClient collects the
 * callbacks the client would receive. The HostTest helpers write settings and sensor files and
 * read host state. SensingManager, WalkAwayLock, SensorStatus and the static callback are shared,
 * so each test sets up the parts it depends on itself.
 */
using System.IO;
using System.Linq;
using com.intel.context.item;
using com.intel.context.providers.away;
using com.intel.context.providers.proximity;
using ContextService.Listeners;
using ContextService.WcfService;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ContextService.Tests
{
    public class ServiceTests : HostTest
    {
        private readonly RecordingClient client = new RecordingClient();

        private static ProximityItem Proximity(int fusion)
        {
            // HumanPresence follows fusion. Fusion 0 gives false, which is the away reading used
            // below.
            return new ProximityItem { ContextType = ContextType.PROXIMITY, Proximity = new Proximity { Fusion = fusion, HumanPresence = fusion != 0 } };
        }

        [Fact]
        public void SetOptionChangesSavesAndAnswersTheClient()
        {
            UseSettings(f => { });
            // The static callback has to be set first, or responses from RemoteSensing would not
            // reach the recording client.
            RemoteSensing.WALawayContextListenerCallback = client;
            var remoteSensing = new RemoteSensing();

            remoteSensing.SetOption(FeatureType.LOCK, "PreDimInterval", 1000, SettingsAccessType.LOCAL);
            // An unknown setting name produces one error for LOCK. The valid call before it
            // produces the one success checked below.
            remoteSensing.SetOption(FeatureType.LOCK, "NoSuchSetting", 1, SettingsAccessType.LOCAL);

            Assert.Equal(1000, Settings.features.lockFeatures.PreDimInterval);
            // Single also asserts that saving left exactly one file in the settings folder.
            string userFile = Directory.GetFiles(Path.Combine(ContextService.baseDir, "settings")).Single();
            Assert.Equal(1000, (int)JObject.Parse(File.ReadAllText(userFile))["lockFeatures"]["PreDimInterval"]);
            // Successes are recorded as the numeric status in string form.
            Assert.Equal(new[] { ((int)ResponseStatus.ENABLE_SUCCESS).ToString() }, client.Successes);
            Assert.Equal(FeatureType.LOCK, client.Errors.Single().Key);
            Assert.Equal((int)ErrorType.SetOptionError, (int)JObject.Parse(client.Errors.Single().Value)["ErrorType"]);
        }

        [Fact]
        public void GetOptionsReturnsTheFeatureGroup()
        {
            UseSettings(f => f.wakeFeatures.LowBatteryRemainingMinutesLimit = 12);
            // GetOptions returns the group's settings as a JSON string, so it is cast and parsed
            // here.
            var options = JObject.Parse((string)new RemoteSensing().GetOptions(FeatureType.WAKE, SettingsAccessType.LOCAL));
            Assert.Equal(12, (int)options["LowBatteryRemainingMinutesLimit"]);
            // WOAEnabled was not changed by the lambda, so it comes from the base settings
            // UseSettings writes.
            Assert.True((bool)options["WOAEnabled"]);
        }

        [Fact]
        public void LoadingWalEnabledTurnsTheAwayFeatureOn()
        {
            WriteSensor("HumanProximity", "SENSOR_DATA_TYPE_PRESENCE_FUSION=1\n");
            SensingManager sensingManager = SensingManager.GetInstance();
            sensingManager.StartSensing();
            UseSettings(f => f.lockFeatures.WALEnabled = false);
            Assert.False(sensingManager.IsAwayFeatureEnabled());
            // Clearing happens under a lock on the dictionary, as the wait below also reads it, so
            // only entries recorded after WAL is enabled can satisfy it.
            lock (SensorStatus.sensorStatus)
            {
                SensorStatus.sensorStatus.Clear();
            }

            // Reloading settings with WALEnabled true is the step that should switch the away
            // feature on without restarting sensing.
            UseSettings(f => f.lockFeatures.WALEnabled = true);
            WriteSensor("HumanProximity", "SENSOR_DATA_TYPE_PRESENCE_FUSION=0\n");

            Assert.True(sensingManager.IsAwayFeatureEnabled());
            // Polls, because the proximity entry appears only some time after the sensor file
            // changes.
            WaitUntil(() => { lock (SensorStatus.sensorStatus) return SensorStatus.sensorStatus.ContainsKey(ContextType.PROXIMITY); });
            Assert.Equal(PresenceState.Away, SensorStatus.sensorStatus[ContextType.PROXIMITY]);
        }

        [Fact]
        public void AwayReadingWithZeroIntervalsLocks()
        {
            SensingManager.GetInstance().StartSensing();
            UseSettings(f =>
            {
                // Zero intervals and no dimming let one away reading go straight to locking, so
                // the asserts below need no waiting.
                f.lockFeatures.PreDimInterval = 0;
                f.lockFeatures.LockAfterDimInterval = 0;
                f.lockFeatures.DimScreen = false;
            });
            RemoteSensing.WALawayContextListenerCallback = client;

            // The listener is called directly with fusion 0, skipping the sensor file.
            new HumanPresenceListener().onSuccess(Proximity(0));

            Assert.Equal(WalkAwayLock.LockingState.Locked, WalkAwayLock.GetInstance().sysLockingState);
            Assert.Contains(((int)EventType.EVENT_WAL).ToString(), client.Events);
            // The host's display file reading off shows the screen was switched off as part of the
            // lock.
            Assert.Equal("off\n", ReadHost("display"));
        }
    }
}

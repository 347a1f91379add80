/*
 * Shared fixtures for the service tests. HostTest gives each test its own temporary host folder
 * and returns the service's process-wide singletons, static callbacks, settings and sensor status
 * to a known off state. The recording classes capture what the service sends to clients, the
 * helper and listeners. Parallel test runs are turned off for the assembly because every test
 * shares those singletons and the STANDIN_HOST_DIR variable. Each recorder locks before adding,
 * because calls can arrive on provider or timer threads while the test thread waits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using com.intel.context.error;
using com.intel.context.item;
using com.intel.context.listeners;
using ContextService.NoLockOnPresence;
using ContextService.WcfService;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ContextService.Tests
{
    /// <summary>
    /// A fresh STANDIN_HOST_DIR per test, and the service's shared state set back.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own folder and its own
        /// run of the constructor and Dispose.
        /// </summary>
        protected readonly string Host = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));

        protected HostTest()
        {
            // The wmi and sensors subfolders must exist before WriteWmi and WriteSensor write into
            // them.
            Directory.CreateDirectory(Path.Combine(Host, "wmi"));
            Directory.CreateDirectory(Path.Combine(Host, "sensors"));
            // Set for the whole process; with parallel runs off, only one test's folder is active
            // at a time.
            Environment.SetEnvironmentVariable("STANDIN_HOST_DIR", Host);
            // Every feature off, and the no lock on presence controller (which keeps the Sensing it
            // is first created with, and its flags after a proximity error) back to off.
            Settings.features = new Features();
            Settings.features.lockFeatures.WALEnabled = false;
            Settings.features.wakeFeatures.WOAEnabled = false;
            Settings.features.NLoPFeatures.NLoPEnabled = false;
            SensingManager.GetInstance().StartSensing();
            NoLockOnPresenceController noLockOnPresence = NoLockOnPresenceController.GetInstance();
            noLockOnPresence.featureEnabled = true;
            noLockOnPresence.DisableNoLockOnPresence();
            SensingManager.GetInstance().StopSensing();
            // Every static callback is cleared so that a recorder from an earlier test never
            // receives this test's dispatches.
            RemoteSensing.WALawayContextListenerCallback = null;
            RemoteSensing.WOAnearContextListenerCallback = null;
            RemoteSensing.NoLPContextListenerCallback = null;
            RemoteSensing.AdaptiveDimmingContextListenerCallback = null;
            RemoteSensing.ApplicationContextListenerCallback = null;
            HelperSensing.CallbackHelperHandle = null;
            ContextService.processManager.serviceExiting = false;
            // Any dimming left by an earlier lock is undone before the lock state is reset.
            WalkAwayLock.GetInstance().RestoreBrightness();
            WalkAwayLock.GetInstance().Reset();
            // The shared dictionary is cleared under its own lock, because other threads may write
            // to it.
            lock (SensorStatus.sensorStatus)
            {
                SensorStatus.sensorStatus.Clear();
            }
            SensorStatus.externalMonitorConnected = false;
            SensorStatus.LidModeIsValid = false;
            SensorStatus.IsInAwayErrorState = false;
            SensorStatus.DelayedDisplayInformationItem = null;
            // Removing the service's data folder means nothing a previous test saved there is read
            // back.
            if (Directory.Exists(ContextService.baseDir))
            {
                Directory.Delete(ContextService.baseDir, true);
            }
        }

        /// <summary>
        /// Writes the global settings file with the changes and loads it, as the service does.
        /// </summary>
        internal static Features UseSettings(Action<Features> change)
        {
            // Starting from default Features means only the given changes apply; UseSettings(f =>
            // { }) writes plain defaults.
            var features = new Features();
            change(features);
            Settings.SaveFeatureSettingsToJson(features, null);
            Settings.LoadFeatureSettingsFromJson(null);
            return features;
        }

        protected void WriteSensor(string name, string text)
        {
            File.WriteAllText(Path.Combine(Host, "sensors", name), text);
        }

        protected void WriteWmi(string className, string json)
        {
            File.WriteAllText(Path.Combine(Host, "wmi", className + ".json"), json);
        }

        protected string ReadHost(string name)
        {
            string file = Path.Combine(Host, name);
            // A missing file reads as an empty string instead of throwing.
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }

        /// <summary>
        /// Polls every 50 ms until the condition holds or the limit passes, then asserts once more
        /// so a success at the last moment still counts; the default 8000 ms allows about 160
        /// polls.
        /// </summary>
        internal static void WaitUntil(Func<bool> condition, int milliseconds = 8000)
        {
            for (int waited = 0; !condition() && waited < milliseconds; waited += 50)
            {
                Thread.Sleep(50);
            }
            Assert.True(condition(), "condition not met in time");
        }

        public virtual void Dispose()
        {
            // Sensing stops first, then a short pause lets provider timers finish before the lock
            // is reset and the folder removed.
            SensingManager.GetInstance().StopSensing();
            Thread.Sleep(100);
            WalkAwayLock.GetInstance().Reset();
            // The display restore timer of an earlier test's lock may still write into the folder
            // while it is deleted.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    Directory.Delete(Host, true);
                    return;
                }
                catch (IOException) when (attempt < 5)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }

    /// <summary>
    /// Stands in for a client application connected to the service.
    /// </summary>
    public class RecordingClient : IRemoteSensingCallback
    {
        /// <summary>
        /// Each success state as text, in arrival order; SetOption replies are ResponseStatus
        /// integers.
        /// </summary>
        public readonly List<string> Successes = new List<string>();
        public readonly List<string> Events = new List<string>();
        /// <summary>
        /// Pairs the feature type with the error state's text, which is JSON that tests parse for
        /// Description and ErrorType.
        /// </summary>
        public readonly List<KeyValuePair<FeatureType, string>> Errors = new List<KeyValuePair<FeatureType, string>>();

        public void OnSuccess(object state) { lock (this) Successes.Add(state.ToString()); }

        public void OnEvent(object ExtMonitorEvent) { lock (this) Events.Add(ExtMonitorEvent.ToString()); }

        public void OnError(FeatureType featureType, object state) { lock (this) Errors.Add(new KeyValuePair<FeatureType, string>(featureType, state.ToString())); }
    }

    /// <summary>
    /// Stands in for the helper process; power requests and commands are answered as asked.
    /// </summary>
    internal class RecordingHelper : IHelperSensingCallback
    {
        public readonly List<string> Calls = new List<string>();
        /// <summary>
        /// Decides whether the command reply reports completed as true or false.
        /// </summary>
        public bool Completes = true;

        private void Record(string call) { lock (Calls) Calls.Add(call); }

        /// <summary>
        /// Matches by prefix, so Called("StartProvider") finds a start of any type.
        /// </summary>
        public bool Called(string prefix) { lock (Calls) return Calls.Any(call => call.StartsWith(prefix)); }

        public void StartProvider(string ContextTypeUrn, object providerOptions) { Record("StartProvider " + ContextTypeUrn); }

        public void StopProvider(string ContextTypeUrn) { Record("StopProvider " + ContextTypeUrn); }

        public bool SendCommand(string commandUrn) { Record("SendCommand " + commandUrn); return true; }

        public object SendCommand(string commandUrn, string arguments)
        {
            Record("SendCommand " + commandUrn + " " + arguments);
            // Replies with JSON holding completed and a fixed powerRequestHandle of 7.
            return "{\"completed\":" + (Completes ? "true" : "false") + ",\"powerRequestHandle\":7}";
        }

        public void EnableCommand(string commandUrn, string commandOptions) { Record("EnableCommand " + commandUrn); }

        public void DisableCommand(string commandUrn) { Record("DisableCommand " + commandUrn); }

        public void DoUserStandbyOrLock(bool lockSession) { Record("DoUserStandbyOrLock " + lockSession); }
    }

    internal class RecordingListener : IContextListener
    {
        public readonly List<Item> Items = new List<Item>();
        public readonly List<ContextError> Errors = new List<ContextError>();

        public void onSuccess(Item item) { lock (this) Items.Add(item); }

        public void onError(ContextError error) { lock (this) Errors.Add(error); }
    }
}

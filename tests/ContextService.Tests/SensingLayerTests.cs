/*
 * Exercises the Sensing layer: providers enabled by reference count, every item and error fanned
 * out to all listeners of a context type, one-shot GetItem replies, and readings taken from sensor
 * and WMI files written into the per-test host folder. Each test builds a fresh Sensing, registers
 * or picks a provider and attaches RecordingListener instances. It then drives the provider by
 * rewriting files and polls with WaitUntil, because running providers report from their own
 * timers. Tests that enable sensing disable it and remove their listeners at the end.
 */
using System;
using System.Globalization;
using System.Linq;
using com.intel.context;
using com.intel.context.error;
using com.intel.context.item;
using com.intel.context.listeners;
using com.intel.context.providermanager;
using com.intel.context.providers;
using com.intel.context.providers.battery;
using com.intel.context.providers.proximity;
using Newtonsoft.Json;
using Xunit;

namespace ContextService.Tests
{
    public class SensingLayerTests : HostTest
    {
        /// <summary>
        /// Counts starts and stops, and answers each start with an item and an error.
        /// </summary>
        private class CountingProvider : IProvider
        {
            /// <summary>
            /// Only Start and Stop change these, so they show how often Sensing really started or
            /// stopped the provider, whatever the number of enable and disable calls.
            /// </summary>
            public int Starts, Stops;
            /// <summary>
            /// Set once at registration to a fresh random identifier, so no other provider or test
            /// shares this type.
            /// </summary>
            public ContextType Type;

            public ContextType getSupportedContextType() { return Type; }

            /// <summary>
            /// Every start delivers exactly one item and one error, synchronously and on the
            /// listener Sensing passes in, so each subscribed listener should see one of each per
            /// start.
            /// </summary>
            public void Start(IContextListener listener, IProviderOptions options)
            {
                Starts++;
                listener.onSuccess(new Item { ContextType = Type });
                listener.onError(new ContextError { ContextType = Type, Code = ErrorCode.PROVIDER_ERROR });
            }

            public void Stop() { Stops++; }

            /// <summary>
            /// A one-shot request is answered with an item and no error and leaves Starts alone,
            /// which lets a test tell a Get from a Start.
            /// </summary>
            public void Get(IContextListener listener, IProviderOptions options) { listener.onSuccess(new Item { ContextType = Type }); }
        }

        /// <summary>
        /// Registers with the process-wide ProviderManager under urn:test: plus a new GUID, so
        /// registrations from repeated tests never collide with each other or with the built-in
        /// types.
        /// </summary>
        private static CountingProvider RegisterProvider()
        {
            var provider = new CountingProvider { Type = ContextType.FromIdentifier("urn:test:" + Guid.NewGuid()) };
            ProviderManager.GetInstance().Register(provider.Type, provider);
            return provider;
        }

        [Fact]
        public void ProviderRunsUntilItsLastDisable()
        {
            var sensing = new Sensing();
            var provider = RegisterProvider();
            // Two enables and one disable leave one user, so the provider must have started once
            // and not yet stopped.
            sensing.EnableSensing(provider.Type, null);
            sensing.EnableSensing(provider.Type, null);
            sensing.DisableSensing(provider.Type);
            Assert.Equal(1, provider.Starts);
            Assert.Equal(0, provider.Stops);
            // The second disable takes the count to zero, the only point at which Stop runs.
            sensing.DisableSensing(provider.Type);
            Assert.Equal(1, provider.Stops);
            // Enabling after a full stop starts the provider again, so Starts reaches 2.
            sensing.EnableSensing(provider.Type, null);
            Assert.Equal(2, provider.Starts);
        }

        [Fact]
        public void EveryListenerOfATypeGetsEachItemAndError()
        {
            var sensing = new Sensing();
            var provider = RegisterProvider();
            var first = new RecordingListener();
            var second = new RecordingListener();
            // Both listeners subscribe before enabling, so they are in place when Start fires its
            // item and error.
            sensing.AddContextTypeListener(provider.Type, first);
            sensing.AddContextTypeListener(provider.Type, second);
            sensing.EnableSensing(provider.Type, null);
            // Polled rather than asserted at once, because delivery to subscribed listeners may
            // happen on another thread; it fails after the default 8000 ms.
            WaitUntil(() => first.Items.Count == 1 && first.Errors.Count == 1 && second.Items.Count == 1 && second.Errors.Count == 1);
            sensing.DisableSensing(provider.Type);
        }

        [Fact]
        public void GetItemAnswersOnlyTheAskingListener()
        {
            var sensing = new Sensing();
            var provider = RegisterProvider();
            var subscribed = new RecordingListener();
            var asking = new RecordingListener();
            sensing.AddContextTypeListener(provider.Type, subscribed);
            // GetItem reaches the provider's Get, which answers synchronously, so the asking
            // listener already holds its item when the call returns.
            sensing.GetItem(provider.Type, asking, null);
            Assert.Single(asking.Items);
            // The pause gives any asynchronous fan-out time to reach the subscribed listener
            // before the test asserts that none did and that Start never ran.
            System.Threading.Thread.Sleep(200);
            Assert.Empty(subscribed.Items);
            Assert.Equal(0, provider.Starts);
        }

        [Fact]
        public void ProximitySensorFileReachesAListener()
        {
            // The proximity reading comes from a key=value text file named HumanProximity in the
            // sensors folder; this first reading has presence true and fusion 1.
            WriteSensor("HumanProximity", "SENSOR_DATA_TYPE_HUMAN_PRESENCE=true\nSENSOR_DATA_TYPE_PRESENCE_FUSION=1\n");
            var sensing = new Sensing();
            var listener = new RecordingListener();
            sensing.AddContextTypeListener(ContextType.PROXIMITY, listener);
            // A 100 ms report interval keeps the waits for each change short.
            sensing.EnableSensing(ContextType.PROXIMITY, new ProximityOptions { ReportInterval = 100 });
            WaitUntil(() => listener.Items.Count == 1);
            // Rewriting the file with changed values yields a second item, and the extra keys
            // carry confidence 80 and wake capability true into the fields checked below.
            WriteSensor("HumanProximity", "SENSOR_DATA_TYPE_HUMAN_PRESENCE=false\nSENSOR_DATA_TYPE_PRESENCE_FUSION=0\nSENSOR_DATA_TYPE_PRESENCE_CONFIDENCE=80\nSENSOR_DATA_TYPE_WAKE_CAPABLE=true\n");
            WaitUntil(() => listener.Items.Count == 2);
            sensing.DisableSensing(ContextType.PROXIMITY);
            sensing.RemoveContextTypeListener(ContextType.PROXIMITY, listener);

            // Items[1] is the second reading (presence false, fusion 0, confidence 80, wake
            // capable true), while Items[0] keeps the first reading's presence true.
            Proximity proximity = ((ProximityItem)listener.Items[1]).Proximity;
            Assert.Equal(ContextType.PROXIMITY, listener.Items[1].ContextType);
            Assert.False(proximity.HumanPresence);
            Assert.Equal(0, proximity.Fusion);
            Assert.Equal(80, proximity.PresenceConfidence);
            Assert.True(proximity.WakeCapable);
            Assert.True(((ProximityItem)listener.Items[0]).Proximity.HumanPresence);
        }

        [Fact]
        public void ListenerAddedAfterTheLastOneLeftGetsTheRunningProvidersReadings()
        {
            // Only the fusion key is written, because this test checks delivery and not parsing.
            WriteSensor("HumanProximity", "SENSOR_DATA_TYPE_PRESENCE_FUSION=1\n");
            var sensing = new Sensing();
            var first = new RecordingListener();
            var second = new RecordingListener();
            sensing.AddContextTypeListener(ContextType.PROXIMITY, first);
            sensing.EnableSensing(ContextType.PROXIMITY, new ProximityOptions { ReportInterval = 100 });
            WaitUntil(() => first.Items.Count == 1);
            // Removing the only listener leaves sensing enabled, so the running provider must
            // still hand its next changed reading (fusion 1 to 0) to a listener added later.
            sensing.RemoveContextTypeListener(ContextType.PROXIMITY, first);
            sensing.AddContextTypeListener(ContextType.PROXIMITY, second);
            WriteSensor("HumanProximity", "SENSOR_DATA_TYPE_PRESENCE_FUSION=0\n");
            WaitUntil(() => second.Items.Count == 1);
            sensing.DisableSensing(ContextType.PROXIMITY);
            sensing.RemoveContextTypeListener(ContextType.PROXIMITY, second);
        }

        [Fact]
        public void ItemTimeKeepsItsUtcIsoFormOnAnyMachine()
        {
            // Saved so the finally block can restore the culture and TZ variable, which this test
            // changes for the whole process.
            CultureInfo culture = CultureInfo.CurrentCulture;
            string zone = Environment.GetEnvironmentVariable("TZ");
            try
            {
                // th-TH uses a Buddhist calendar by default and Tokyo is nine hours ahead of UTC,
                // so a serializer that followed the current culture or local zone would write a
                // different year or hour.
                CultureInfo.CurrentCulture = new CultureInfo("th-TH");
                Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
                // TimeZoneInfo caches the local zone, so the cache must be cleared for the new TZ
                // to take effect; the finally block clears it again after restoring.
                TimeZoneInfo.ClearCachedData();
                var item = new Item { ContextType = ContextType.PROXIMITY, DateTime = new DateTime(2026, 12, 14, 9, 5, 7, DateTimeKind.Utc) };
                string json = JsonConvert.SerializeObject(item);
                // The time must be written as UTC ISO 8601 with milliseconds and a +00:00 offset,
                // and must read back to the same DateTime.
                Assert.Contains("\"2026-12-14T09:05:07.000+00:00\"", json);
                Assert.Equal(item.DateTime, JsonConvert.DeserializeObject<Item>(json).DateTime);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }
        }

        [Fact]
        public void MissingSensorIsReportedWithItsCode()
        {
            var listener = new RecordingListener();
            // No hinge sensor data exists, so GetItem for HINGE reports exactly one error, with
            // code HW_HINGE_SENSOR_NOT_FOUND, and no item.
            new Sensing().GetItem(ContextType.HINGE, listener, null);
            Assert.Equal(ErrorCode.HW_HINGE_SENSOR_NOT_FOUND, listener.Errors.Single().Code);
        }

        [Fact]
        public void BatteryReadingsFollowWin32Battery()
        {
            var listener = new RecordingListener();
            var sensing = new Sensing();
            // Before any Win32_Battery file exists, the battery GetItem reports DEVICE_NOT_FOUND.
            sensing.GetItem(ContextType.BATTERY, listener, null);
            Assert.Equal(ErrorCode.DEVICE_NOT_FOUND, listener.Errors.Single().Code);

            // The same listener takes all three replies, but the first was an error, so Items
            // holds only the two readings that follow.
            WriteWmi("Win32_Battery", "[{\"BatteryStatus\":1,\"EstimatedRunTime\":25}]");
            sensing.GetItem(ContextType.BATTERY, listener, null);
            WriteWmi("Win32_Battery", "[{\"BatteryStatus\":2,\"EstimatedRunTime\":71582788}]");
            sensing.GetItem(ContextType.BATTERY, listener, null);
            // BatteryStatus 1 maps to DISCHARGING and keeps EstimatedRunTime 25 as minutes;
            // BatteryStatus 2 maps to AC_ONLINE and its run time is reported as -1.
            BatteryState discharging = ((Battery)listener.Items[0]).battery;
            BatteryState onAc = ((Battery)listener.Items[1]).battery;
            Assert.Equal(BatteryStatus.DISCHARGING, discharging.Status);
            Assert.Equal(25, discharging.RemainingDischargeTimeTotalMinutes);
            Assert.Equal(BatteryStatus.AC_ONLINE, onAc.Status);
            Assert.Equal(-1, onAc.RemainingDischargeTimeTotalMinutes);
        }

        [Fact]
        public void GetItemDoesNotHideAChangeFromSubscribedListeners()
        {
            // The run starts with 50 minutes discharging, which the subscriber's first item
            // reflects.
            WriteWmi("Win32_Battery", "[{\"BatteryStatus\":1,\"EstimatedRunTime\":50}]");
            var sensing = new Sensing();
            var subscribed = new RecordingListener();
            sensing.AddContextTypeListener(ContextType.BATTERY, subscribed);
            sensing.EnableSensing(ContextType.BATTERY, new BatteryOptions { ReportInterval = 300 });
            WaitUntil(() => subscribed.Items.Count == 1);
            WriteWmi("Win32_Battery", "[{\"BatteryStatus\":1,\"EstimatedRunTime\":20}]");
            // A one-shot GetItem reads the changed value of 20 minutes first, yet the running
            // provider must still push that change to the subscriber on a later 300 ms report.
            sensing.GetItem(ContextType.BATTERY, new RecordingListener(), null);
            // The shorter 2000 ms limit still covers several 300 ms report intervals.
            WaitUntil(() => subscribed.Items.Count == 2, 2000);
            sensing.DisableSensing(ContextType.BATTERY);
            sensing.RemoveContextTypeListener(ContextType.BATTERY, subscribed);
            Assert.Equal(20, ((Battery)subscribed.Items[1]).battery.RemainingDischargeTimeTotalMinutes);
        }

        [Fact]
        public void SetBrightnessMovesTheBacklightToTarget()
        {
            // The brightness class starts DISPLAY1 at 80, and the methods class lists the same
            // instance so the command has a monitor to set.
            WriteWmi("WmiMonitorBrightness", "[{\"InstanceName\":\"DISPLAY1\",\"CurrentBrightness\":80}]");
            WriteWmi("WmiMonitorBrightnessMethods", "[{\"InstanceName\":\"DISPLAY1\"}]");
            var sensing = new Sensing();
            // A slow ramp to 0 with Length 2000 is started and not awaited; 300 ms later a short
            // ramp to 40 replaces it.
            var superseded = sensing.SendCommand(com.intel.context.commands.CommandType.SetBrightness, new com.intel.context.commands.display.SetBrightnessArguments { Length = 2000, Target = 0 });
            System.Threading.Thread.Sleep(300);
            // Blocking on Result waits for the second ramp to finish.
            var result = sensing.SendCommand(com.intel.context.commands.CommandType.SetBrightness, new com.intel.context.commands.display.SetBrightnessArguments { Length = 200, Target = 40 }).Result;

            // The replacing command ends with reason None and the first with Superseded, and the
            // brightness file ends at 40, the second target.
            Assert.Equal("None", ((com.intel.context.commands.display.SetBrightnessResult)result).cancellationReason);
            Assert.Equal("Superseded", ((com.intel.context.commands.display.SetBrightnessResult)superseded.Result).cancellationReason);
            Assert.Contains("\"CurrentBrightness\": 40", ReadHost("wmi/WmiMonitorBrightness.json"));
        }
    }
}

/*
 * Publishes the built-in display's brightness as a polled context item. It also holds the two WMI
 * helpers that SetBrightnessCommand uses. ReadBrightness takes CurrentBrightness from the first
 * WmiMonitorBrightness instance, and WriteBrightness calls WmiSetBrightness on every
 * WmiMonitorBrightnessMethods instance.
 */
using System;
using System.Management;

using com.intel.context.item;

namespace com.intel.context.providers.device.backlight
{
    public class DeviceBacklight
    {
        /// <summary>
        /// Brightness of the built-in display in percent.
        /// </summary>
        public uint DeviceDisplayBrightnessIndex { get; set; }
    }

    public class DeviceBacklightItem : Item
    {
        public DeviceBacklight DeviceBacklight { get; set; }
    }

    public class DeviceBacklightOptions : ProviderOptions
    {
    }

    /// <summary>
    /// Reads and sets the built-in display's brightness through WMI (root\WMI WmiMonitorBrightness).
    /// </summary>
    public class DeviceBacklightProvider : PollingProvider
    {
        protected override ContextType Type => ContextType.DEVICE_BACKLIGHT;

        protected override Item Read(IProviderOptions options)
        {
            int brightness = ReadBrightness();
            // A negative value means no display answered. Read returns that as null, so
            // PollingProvider reports DEVICE_NOT_FOUND.
            return brightness < 0 ? null : new DeviceBacklightItem { DeviceBacklight = new DeviceBacklight { DeviceDisplayBrightnessIndex = (uint)brightness } };
        }

        /// <summary>
        /// -1 when no display reports its brightness.
        /// </summary>
        internal static int ReadBrightness()
        {
            using (var searcher = new ManagementObjectSearcher("root\\WMI", "SELECT CurrentBrightness FROM WmiMonitorBrightness"))
            {
                foreach (ManagementObject monitor in searcher.Get())
                {
                    // Only the first monitor is read; returning inside the loop ends the
                    // enumeration there.
                    return Convert.ToInt32(monitor["CurrentBrightness"]);
                }
            }
            return -1;
        }

        internal static void WriteBrightness(byte brightness)
        {
            using (var searcher = new ManagementObjectSearcher("root\\WMI", "SELECT * FROM WmiMonitorBrightnessMethods"))
            {
                foreach (ManagementObject monitor in searcher.Get())
                {
                    // The arguments are the WmiSetBrightness timeout, here 0, then the brightness
                    // in percent. Every monitor that exposes the method gets the same value.
                    monitor.InvokeMethod("WmiSetBrightness", new object[] { (uint)0, brightness });
                }
            }
        }
    }
}

/*
 * Polls the battery through WMI: Read queries Win32_Battery for its status code and estimated run
 * time, and builds a Battery item from the first battery listed, or returns null when none is
 * listed. ToStatus folds the WMI status codes onto BatteryStatus, and the AC-power run-time marker
 * becomes -1 minutes.
 */
using System;
using System.Management;

using com.intel.context.item;

namespace com.intel.context.providers.battery
{
    public enum BatteryStatus
    {
        DISCHARGING = 0,
        DISCHARGING_LOW,
        CHARGING,
        CHARGING_LOW,
        AC_ONLINE,
        HIGH,
        UNCONFIGURED_AC_POWER
    }

    public class BatteryState
    {
        public BatteryStatus Status { get; set; }

        /// <summary>
        /// Minutes left on battery; -1 while on AC power.
        /// </summary>
        public int RemainingDischargeTimeTotalMinutes { get; set; }
    }

    public class Battery : Item
    {
        public BatteryState battery { get; set; }
    }

    public class BatteryOptions : ProviderOptions
    {
    }

    /// <summary>
    /// Reads the system battery through WMI (Win32_Battery).
    /// </summary>
    public class BatteryProvider : PollingProvider
    {
        /// <summary>
        /// EstimatedRunTime reports this while the system runs on AC power.
        /// </summary>
        private const long OnAcPowerRunTime = 71582788;

        protected override ContextType Type => ContextType.BATTERY;

        protected override Item Read(IProviderOptions options)
        {
            using (var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT BatteryStatus, EstimatedRunTime FROM Win32_Battery"))
            {
                foreach (ManagementObject battery in searcher.Get())
                {
                    // A run time other than the AC marker is taken as minutes and cast to int; the
                    // marker itself yields -1.
                    long runTime = Convert.ToInt64(battery["EstimatedRunTime"]);
                    // The return inside the loop means only the first battery counts; on a system
                    // listing two, the second is never read.
                    return new Battery
                    {
                        battery = new BatteryState
                        {
                            Status = ToStatus(Convert.ToInt32(battery["BatteryStatus"])),
                            RemainingDischargeTimeTotalMinutes = runTime == OnAcPowerRunTime ? -1 : (int)runTime
                        }
                    };
                }
            }
            // Reached when WMI lists no battery, so callers get null rather than an item.
            return null;
        }

        /// <summary>
        /// Win32_Battery.BatteryStatus: 1 discharging, 2 on AC, 3 fully charged, 4 low, 5 critical,
        /// 6 charging, 7 charging and high, 8 charging and low, 9 charging and critical.
        /// </summary>
        private static BatteryStatus ToStatus(int status)
        {
            switch (status)
            {
                case 1: return BatteryStatus.DISCHARGING;
                case 2: return BatteryStatus.AC_ONLINE;
                case 3: return BatteryStatus.HIGH;
                case 4:
                case 5: return BatteryStatus.DISCHARGING_LOW;
                case 6:
                case 7: return BatteryStatus.CHARGING;
                case 8:
                case 9: return BatteryStatus.CHARGING_LOW;
                // Code 0 and any code above 9 land here; codes 4 and 5 share DISCHARGING_LOW, so a
                // critical battery (5) reads the same as a low one.
                default: return BatteryStatus.UNCONFIGURED_AC_POWER;
            }
        }
    }
}

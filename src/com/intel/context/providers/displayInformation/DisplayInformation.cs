/*
 * Reports how many monitors WMI lists as active, counting the Active flag of each
 * WmiMonitorBasicDisplayParams instance on every poll.
 */
using System;
using System.Linq;
using System.Management;

using com.intel.context.item;

namespace com.intel.context.providers.displayInformation
{
    public class DisplayInformationItem : Item
    {
        public int NumberOfMonitors { get; set; }
    }

    /// <summary>
    /// Counts the active monitors through WMI (root\WMI WmiMonitorBasicDisplayParams).
    /// </summary>
    public class DisplayInformationProvider : PollingProvider
    {
        protected override ContextType Type => ContextType.DISPLAY_INFORMATION;

        protected override Item Read(IProviderOptions options)
        {
            using (var searcher = new ManagementObjectSearcher("root\\WMI", "SELECT Active FROM WmiMonitorBasicDisplayParams"))
            {
                // An item is always returned, so zero active monitors is reported as
                // NumberOfMonitors 0, not as DEVICE_NOT_FOUND.
                return new DisplayInformationItem { NumberOfMonitors = searcher.Get().Cast<ManagementObject>().Count(monitor => Convert.ToBoolean(monitor["Active"])) };
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.InteropServices;

namespace ContextService
{
    /// <summary>
    /// Power setting GUIDs through which the service reports its state to the OS.
    /// </summary>
    internal static class PowerSettings
    {
        internal static readonly Guid GUID_DTT_CONTEXT_SERVICE_STATE = new Guid("5c1d3a8e-7b2f-4e61-9a0d-2f8c4b7e9d13");
        internal static readonly Guid GUID_DTT_USER_IN_CALL = new Guid("a4e2c9b0-3d57-4f18-8b6e-71c05d9f2a46");
    }

    /// <summary>
    /// Writes power setting values of every power plan through WMI (root\cimv2\power) and switches
    /// the display through user32 and kernel32.
    /// </summary>
    internal static class PowerManagement
    {
        private const int HWND_BROADCAST = 0xFFFF;
        private const uint WM_SYSCOMMAND = 0x0112;
        private const int SC_MONITORPOWER = 0xF170;
        private const int MONITOR_OFF = 2;
        private const uint ES_DISPLAY_REQUIRED = 0x00000002;

        private static Logger logger = new Logger();
        private static List<string> powerSchemes = new List<string>();

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("kernel32.dll")]
        private static extern uint SetThreadExecutionState(uint esFlags);

        /// <summary>
        /// Reads the power plans whose settings setOsFeatureSetting writes.
        /// </summary>
        internal static void updateAvailablePowerSchemes()
        {
            var schemes = new List<string>();
            using (var searcher = new ManagementObjectSearcher("root\\cimv2\\power", "SELECT InstanceID FROM Win32_PowerPlan"))
            {
                foreach (ManagementObject plan in searcher.Get())
                {
                    // InstanceID is "Microsoft:PowerPlan\{plan guid}".
                    string instanceId = plan["InstanceID"].ToString();
                    schemes.Add(instanceId.Substring(instanceId.LastIndexOf('\\') + 1));
                }
            }
            powerSchemes = schemes;
            logger.Debug("Power schemes: " + powerSchemes.Count);
        }

        /// <summary>
        /// Sets the value on AC and on battery power in every power plan.
        /// </summary>
        internal static void setOsFeatureSetting(Guid setting, uint value)
        {
            try
            {
                if (powerSchemes.Count == 0)
                {
                    updateAvailablePowerSchemes();
                }
                foreach (string scheme in powerSchemes)
                {
                    foreach (string source in new[] { "AC", "DC" })
                    {
                        string path = "root\\cimv2\\power:Win32_PowerSettingDataIndex.InstanceID='Microsoft:PowerSettingDataIndex\\\\" + scheme + "\\\\" + source + "\\\\{" + setting + "}'";
                        using (var settingIndex = new ManagementObject(path))
                        {
                            settingIndex["SettingIndexValue"] = value;
                            settingIndex.Put();
                        }
                    }
                }
                logger.Debug("Power setting " + setting + " = " + value);
            }
            catch (Exception e)
            {
                logger.Error("Error writing power setting " + setting);
                logger.Debug(e.Message);
            }
        }

        internal static bool SwitchDisplayOff()
        {
            return PostMessage(new IntPtr(HWND_BROADCAST), WM_SYSCOMMAND, new IntPtr(SC_MONITORPOWER), new IntPtr(MONITOR_OFF));
        }

        /// <summary>
        /// Turns the display on and starts its idle time anew.
        /// </summary>
        internal static void ResetDisplayIdleTimeout()
        {
            SetThreadExecutionState(ES_DISPLAY_REQUIRED);
        }
    }
}

/*
 * Decides whether the user has touched the keyboard or mouse recently. It asks user32 for the tick
 * of the last input and subtracts it from Environment.TickCount to get the idle time in
 * milliseconds. It reports interaction when that idle time is below the report interval.
 */
using System;
using System.Runtime.InteropServices;

using com.intel.context.item;

namespace com.intel.context.providers.user.interaction
{
    public class UserInteractionValue
    {
        /// <summary>
        /// True when the user gave input within the last report interval.
        /// </summary>
        public bool UserInteraction { get; set; }
    }

    public class UserInteractionItem : Item
    {
        public UserInteractionValue UserInteractionValue { get; set; }
    }

    /// <summary>
    /// Reads the time of the last keyboard or mouse input (user32 GetLastInputInfo).
    /// </summary>
    public class UserInteractionProvider : PollingProvider
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct LASTINPUTINFO
        {
            public uint cbSize;
            public uint dwTime;
        }

        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        protected override ContextType Type => ContextType.USER_INTERACTION;

        protected override Item Read(IProviderOptions options)
        {
            // GetLastInputInfo reads cbSize to learn the struct size, so it must be set before the
            // call.
            LASTINPUTINFO info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf(typeof(LASTINPUTINFO)) };
            if (!GetLastInputInfo(ref info))
            {
                throw new InvalidOperationException("GetLastInputInfo failed");
            }
            // Both values are taken as unsigned, so the subtraction still gives elapsed time after
            // the tick count wraps. For example, dwTime 4294967000 and a tick of 296 give 592.
            uint idleMilliseconds = (uint)Environment.TickCount - info.dwTime;
            // Falls back to 1000 ms when options is null or is not a ProviderOptions.
            int interval = (options as ProviderOptions)?.ReportInterval ?? 1000;
            // The comparison is strict. With an interval of 1000, an idle time of 400 gives true,
            // and 1000 gives false.
            return new UserInteractionItem { UserInteractionValue = new UserInteractionValue { UserInteraction = idleMilliseconds < interval } };
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

using com.intel.context.item;

namespace com.intel.context.providers.power.request
{
    public class PowerRequest
    {
        /// <summary>
        /// A program named in the list of a category holds a request of that category.
        /// </summary>
        public bool PowerAvailabilityRequestedByApplications { get; set; }

        /// <summary>
        /// Some program holds a request of a category whose program list is empty.
        /// </summary>
        public bool PowerAvailabilityRequestedByCategories { get; set; }
    }

    public class PowerRequestItem : Item
    {
        public PowerRequest PowerRequest { get; set; }
    }

    public class PowerRequestOptions : ProviderOptions
    {
        /// <summary>
        /// Request type (DISPLAY, SYSTEM, AWAYMODE, EXECUTION) to the programs that count; an empty
        /// list counts every program.
        /// </summary>
        public Dictionary<string, List<string>> Categories { get; set; } = new Dictionary<string, List<string>>();
    }

    /// <summary>
    /// Reads the power requests that programs hold (powrprof CallNtPowerInformation,
    /// GetPowerRequestList).
    /// </summary>
    public class PowerRequestProvider : PollingProvider
    {
        private const int GetPowerRequestList = 45;
        private const int BufferSize = 65536;
        private static readonly string[] RequestTypes = { "DISPLAY", "SYSTEM", "AWAYMODE", "EXECUTION" };

        [DllImport("powrprof.dll")]
        private static extern uint CallNtPowerInformation(int informationLevel, IntPtr inputBuffer, uint inputBufferLength, IntPtr outputBuffer, uint outputBufferLength);

        protected override ContextType Type => ContextType.POWER_REQUEST;

        /// <summary>
        /// The list holds a count, then one offset per request into the buffer; each request holds
        /// one counter per request type, then the program's path.
        /// </summary>
        protected override Item Read(IProviderOptions options)
        {
            var categories = (options as PowerRequestOptions ?? new PowerRequestOptions()).Categories;
            var powerRequest = new PowerRequest();
            IntPtr buffer = Marshal.AllocHGlobal(BufferSize);
            try
            {
                uint status = CallNtPowerInformation(GetPowerRequestList, IntPtr.Zero, 0, buffer, BufferSize);
                if (status != 0)
                {
                    throw new InvalidOperationException("CallNtPowerInformation failed: 0x" + status.ToString("X"));
                }
                long count = Marshal.ReadIntPtr(buffer).ToInt64();
                for (int i = 0; i < count; i++)
                {
                    IntPtr request = buffer + (int)Marshal.ReadIntPtr(buffer, IntPtr.Size * (i + 1)).ToInt64();
                    string program = Path.GetFileName(Marshal.PtrToStringUni(request + 4 * RequestTypes.Length));
                    for (int type = 0; type < RequestTypes.Length; type++)
                    {
                        List<string> programs;
                        if (Marshal.ReadInt32(request, 4 * type) > 0 && categories.TryGetValue(RequestTypes[type], out programs))
                        {
                            if (programs.Count == 0)
                            {
                                powerRequest.PowerAvailabilityRequestedByCategories = true;
                            }
                            else if (programs.Exists(name => string.Equals(name, program, StringComparison.OrdinalIgnoreCase)))
                            {
                                powerRequest.PowerAvailabilityRequestedByApplications = true;
                            }
                        }
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
            return new PowerRequestItem { PowerRequest = powerRequest };
        }
    }
}

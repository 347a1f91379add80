/*
 * Argument and result shapes for the create and clear power request commands, kept in two
 * namespaces; nothing here executes. Both sides carry the request as an IntPtr handle and use the
 * same single request type.
 */
using System;

// The power request commands run in the helper, in the user's session; the service only sends
// them as JSON.
namespace ContextSDKClassic.context.commands.powerrequest.create
{
    public enum CreatePowerRequestType
    {
        /// <summary>
        /// DISPLAY, value 0, is the only member of this enum and of its clear counterpart.
        /// </summary>
        DISPLAY = 0
    }

    public class CreatePowerRequestOptions
    {
    }

    public class CreatePowerRequestArguments
    {
        public string CreateRequestReason { get; set; }

        public CreatePowerRequestType PowerRequestType { get; set; }
    }

    public class CreatePowerRequestResult
    {
        public bool completed { get; set; }

        public IntPtr powerRequestHandle { get; set; }
    }
}

namespace ContextSDKClassic.context.commands.powerrequest.clear
{
    public enum ClearPowerRequestType
    {
        DISPLAY = 0
    }

    public class ClearPowerRequestOptions
    {
    }

    public class ClearPowerRequestArguments
    {
        public IntPtr PowerRequestHandle { get; set; }

        public ClearPowerRequestType PowerRequestType { get; set; }
    }

    public class ClearPowerRequestResult
    {
        public bool completed { get; set; }
    }
}

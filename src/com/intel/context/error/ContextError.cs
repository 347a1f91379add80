/*
 * Holds the context type, error code and message of a reported error.
 */
using com.intel.context.item;

namespace com.intel.context.error
{
    public class ContextError
    {
        public ContextType ContextType { get; set; }

        public ErrorCode Code {get; set;}

        public string Message { get; set; }
    }
}

/*
 * Pairs an ErrorType with a text description for ServiceDispatcher.Dispatch.
 */
using ContextService.WcfService;

namespace ContextService
{
    public class Error
    {
        public ErrorType ErrorType { get; set; }
        public string Description { get; set; }
    }
}

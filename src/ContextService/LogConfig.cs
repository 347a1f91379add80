/*
 * Holds the logging switches for log-file and event-viewer output, plus a log level.
 */
using Newtonsoft.Json;

namespace ContextService
{
    class LogConfig
    {
        public bool OutputToLogFile { get; set; } = true;
        public bool OutputToEventViewer { get; set; } = true;
        public string LogLevel { get; set; } = "INFO";
    }
}

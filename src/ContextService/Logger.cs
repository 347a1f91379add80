/*
 * Wraps log4net for the service. The first Logger built in the process loads the log4net
 * configuration, each instance holds a named ILog, and every message is written as a JSON object
 * with a message field and an optional value field. ConfigLoggingLevel and ConfigureLogFile change
 * the shared root hierarchy, so they affect every Logger instance at once.
 */
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Repository.Hierarchy;
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using Newtonsoft.Json;

namespace ContextService
{
    class Logger
    {
        /// <summary>
        /// Static guard so the configuration is loaded once per process; a failed attempt leaves it
        /// false, so the next constructor tries again.
        /// </summary>
        static bool isInitialized = false;
        ILog logger;
        public string CurrentLoggingLevel { get; private set; }
        public Logger()
        {
            Initialize();
            // Frame 1 is the method that called this constructor, so the logger takes that
            // method's declaring type name, e.g. "Program" when created in Main.
            StackFrame stackFrame = new StackFrame(1);
            this.logger = LogManager.GetLogger(stackFrame.GetMethod().DeclaringType.Name);
            // Snapshot of the root level at construction; later ConfigLoggingLevel calls do not
            // update it.
            CurrentLoggingLevel = ((log4net.Repository.Hierarchy.Logger)this.logger.Logger).Hierarchy.Root.Level.ToString();
        }
        public Logger(string name)
        {
            Initialize();
            this.logger = LogManager.GetLogger(name);
            CurrentLoggingLevel = ((log4net.Repository.Hierarchy.Logger)this.logger.Logger).Hierarchy.Root.Level.ToString();
        }
        private void Initialize()
        {
            try
            {
                if (!isInitialized)
                {
                    XmlConfigurator.Configure();
                    isInitialized = true;
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Returns the file of the first rolling file appender on the root logger, or an empty
        /// string when there is none.
        /// </summary>
        public string GetLogFileLocation()
        {
            foreach (var appender in ((log4net.Repository.Hierarchy.Hierarchy)LogManager.GetRepository()).Root.Appenders)
            {
                if (appender is RollingFileAppender)
                {
                    return ((RollingFileAppender)appender).File;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Repoints only the first rolling file appender to baseDir\logs\logFile, and
        /// ActivateOptions makes the appender apply the new path. The service's registration is
        /// read through WMI before the path is changed.
        /// </summary>
        public void ConfigureLogFile(string logFile)
        {
            foreach (var appender in ((log4net.Repository.Hierarchy.Hierarchy)LogManager.GetRepository()).Root.Appenders)
            {
                if (appender is RollingFileAppender)
                {
                    RollingFileAppender fileAppender = (RollingFileAppender)appender;
                    string serviceName = "IntelContextService";
                    string exePath = null;

                    var qry = String.Format("Win32_Service.Name='{0}'", serviceName);
                    using (var service = new ManagementObject(qry))
                    {
                        service.Get();
                        exePath = service["PathName"].ToString().Replace("\"", "");
                    }

                    if (exePath == null)
                    {
                        return;
                    }
                    var logDir = Path.Combine(ContextService.baseDir, "logs");
                    fileAppender.File = Path.Combine(logDir, logFile);
                    fileAppender.ActivateOptions();
                    break;
                }
            }
        }

        /// <summary>
        /// The root level is reset to Info first, so null or an unrecognised name ends at Info.
        /// Names compare case-insensitively, e.g. "DEBUG" gives Debug and "production" gives Info.
        /// RaiseConfigurationChanged then notifies repository listeners.
        /// </summary>
        public void ConfigLoggingLevel(string level = null)
        {
            ((Hierarchy)LogManager.GetRepository()).Root.Level = log4net.Core.Level.Info;
            if (level != null)
            {
                if (String.Compare(level, "debug", true) == 0)
                {
                    ((Hierarchy)LogManager.GetRepository()).Root.Level = log4net.Core.Level.Debug;
                }
                else if (String.Compare(level, "production", true) == 0 || String.Compare(level, "info", true) == 0)
                {
                    ((Hierarchy)LogManager.GetRepository()).Root.Level = log4net.Core.Level.Info;
                }
                else if (String.Compare(level, "error", true) == 0)
                {
                    ((Hierarchy)LogManager.GetRepository()).Root.Level = log4net.Core.Level.Error;
                }
            }

            ((Hierarchy)LogManager.GetRepository()).RaiseConfigurationChanged(EventArgs.Empty);
        }

        /// <summary>
        /// Null values are omitted, e.g. Info("Started") writes {"message":"Started"} and
        /// Info("Count", 3) writes {"message":"Count","value":3}.
        /// </summary>
        string Serialize(string message, object value = null)
        {
            var log = new { message = message, value = value };
            return JsonConvert.SerializeObject(log, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
        }

        public void Info(string message, object value = null)
        {
            logger.Info(Serialize(message, value));
        }

        public void Debug(string message, object value = null)
        {
            logger.Debug(Serialize(message, value));
        }

        public void Error(string message, object value = null)
        {
            logger.Error(Serialize(message, value));
        }
    }
}

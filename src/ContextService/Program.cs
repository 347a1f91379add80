/*
 * Serves as the process entry point. Run interactively, it starts the service object as a console
 * test that runs OnStart, waits for Enter and runs OnStop. Otherwise it hands the service to the
 * service control manager only when the processor name contains the vendor string it checks for,
 * and else writes an informational entry to the Application event log and exits. The created
 * service is kept in a static field exposed by GetContextService.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.Security.Permissions;
using System.ServiceProcess;

namespace ContextService
{
    static class Program
    {
        private static ContextService cs;

        public static ContextService GetContextService()
        {
            return cs;
        }
       
        /// <summary>
        /// Returns the Name of the last processor WMI reports, or an empty string if none is
        /// returned.
        /// </summary>
        static string GetProcessorName()
        {
            string proc = "";
            using (var searcher = new ManagementObjectSearcher("root\\CIMv2", "select * from Win32_Processor "))
            {
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    proc = Convert.ToString(queryObj["Name"]);
                }
            }
            return proc;
        }

        [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.ControlAppDomain)]
        static void Main(string[] args)
        {
            string processor = GetProcessorName();
            Logger logger = new Logger();

            // UserInteractive is true when launched from a console rather than by the service
            // control manager.
            if (Environment.UserInteractive)
            {
                Console.WriteLine("This option of running ContextService is for debugging server side functionalities only. Currently, it only verifies OnStart and OnStop of service.");
                Console.WriteLine("The service will run in User Mode.");
                AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledExceptionHandler);
                cs = new ContextService(args);
                cs.TestStartupAndStop(args);
            }
            else
            {
                if (processor.Contains("Intel"))
                {
                    try
                    {
                        cs = new ContextService(args);
                        // Blocks until the service stops.
                        ServiceBase.Run(cs);
                    }
                    catch (Exception)
                    {
                        logger.Debug("Service didn't run successfully");
                    }
                }
                else
                {
                    using (EventLog eventLog = new EventLog("Application"))
                    {
                        eventLog.Source = "Application";
                        eventLog.WriteEntry("ICSS is not compatible with this device", EventLogEntryType.Information);
                        logger.Info("ICSS is not compatible with this device");
                    }
                }
            }
        }

        /// <summary>
        /// Registered only in interactive mode; it logs the exception but cannot stop the process
        /// from terminating.
        /// </summary>
        private static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            Logger logger = new Logger();
            Exception exception = (Exception)args.ExceptionObject;
            logger.Error("Unhandled Exception occurred");
            logger.Debug(exception.Message);
        }
    }
}

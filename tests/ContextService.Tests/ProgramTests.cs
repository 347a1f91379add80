/*
 * Launches the built ContextService.exe through sh, with the test's Host folder as the working
 * directory and Host also passed in an environment variable. RunOn makes the program see a chosen
 * processor model by bind-mounting a written cpuinfo file over /proc/cpuinfo in a private mount
 * namespace. One test drives a full start and stop under mono-service and checks the logs and
 * settings files. The other checks that a non-matching processor is refused before startup.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ContextService.Tests
{
    /// <summary>
    /// Runs ContextService.exe as this machine runs it, in a work folder of its own.
    /// </summary>
    public class ProgramTests : HostTest
    {
        private static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ContextService.exe");

        private Process Run(string command)
        {
            // The command is wrapped in double quotes for sh -c, so it must not contain double
            // quotes itself. RunOn therefore uses single quotes inside.
            var start = new ProcessStartInfo("sh", "-c \"" + command + "\"") { UseShellExecute = false, WorkingDirectory = Host };
            start.EnvironmentVariables["STANDIN_HOST_DIR"] = Host;
            return Process.Start(start);
        }

        /// <summary>
        /// Runs the command where /proc/cpuinfo names the given processor (a private mount namespace).
        /// </summary>
        private Process RunOn(string processor, string command)
        {
            // The file is written into Host, which is the working directory, so the relative name
            // cpuinfo in the mount command resolves to it.
            File.WriteAllText(Path.Combine(Host, "cpuinfo"), "model name\t: " + processor + "\n");
            // unshare -m keeps the bind mount visible to this process tree only. Each exec
            // replaces the shell in place, so the returned Process ends up being the command
            // itself.
            return Run("exec unshare -m sh -c 'mount --bind cpuinfo /proc/cpuinfo && exec " + command + "'");
        }

        /// <summary>
        /// A missing log reads as empty, so the Contains checks just stay false until the file
        /// appears.
        /// </summary>
        private string Log(string file)
        {
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }

        [Fact]
        public void ServiceStartsAndStopsUnderMonoService()
        {
            WriteWmi("Win32_Service", "[{\"Name\":\"IntelContextService\",\"PathName\":\"\\\"" + Exe + "\\\"\"}]");
            string icss = Path.Combine(Host, "drivers", "DriverData", "Intel", "ICSS");
            string log = Path.Combine(icss, "logs", "ContextService.log");
            // --no-daemon keeps the service in the foreground so this Process tracks it. -l writes
            // its pid to service.lock, which is read later to send SIGTERM. -d sets its working
            // directory to Host.
            Process service = RunOn("Intel(R) Core(TM) i7-1185G7", "mono-service --no-daemon -l:service.lock -d:" + Host + " " + Exe);
            try
            {
                WaitUntil(() => Log(log).Contains("Context Service Started"), 30000);
                Assert.True(File.Exists(Path.Combine(icss, "FeatureSettings.json")));
                Assert.True(Directory.Exists(Path.Combine(icss, "settings")));
                Run("kill -TERM $(cat service.lock)").WaitForExit();
                WaitUntil(() => Log(log).Contains("Context Service Stopped"), 30000);
                // After the stop, exactly one per-user *_FeatureSettings.json file must exist.
                Assert.Single(Directory.GetFiles(Path.Combine(icss, "settings"), "*_FeatureSettings.json"));
            }
            finally
            {
                // Waits up to 10 s and then kills the process, so a service that fails to stop
                // does not outlive the test.
                if (!service.WaitForExit(10000))
                {
                    service.Kill();
                }
            }
        }

        [Fact]
        public void OtherProcessorRefusesToRun()
        {
            // This log sits in the test's base directory and is shared across runs. Its length is
            // recorded so that only text written by this run is checked.
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "ContextService.log");
            int before = Log(log).Length;
            Process program = RunOn("AMD Ryzen 7 PRO", "mono " + Exe);
            // A refusal must end the process within 60 s.
            Assert.True(program.WaitForExit(60000));

            string written = Log(log).Substring(before);
            Assert.Contains("ICSS is not compatible with this device", written);
            // The absence of the start message shows the refusal happens before any startup work.
            Assert.DoesNotContain("Starting Context Service", written);
        }
    }
}

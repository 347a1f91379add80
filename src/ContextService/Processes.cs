/*
 * Starts programs in the interactive user's session and follows processes through WMI.
 * StartInUserSession takes the user token of the active console session and calls
 * CreateProcessAsUser on the interactive desktop; StartHelper and LaunchAppUsingProtocol build
 * their command lines on it. GetInitialDttStatus scans Win32_Process once for dtt.exe, dispatches
 * the result, then keeps a watcher that dispatches each later matching event. AppWatcherStart
 * reruns that scan whenever the client application's process is created. Each watcher stays alive
 * until its Stop method disposes it and clears the field.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using ContextService.Dispatcher;

namespace ContextService
{
    /// <summary>
    /// The processes the service starts in the user's session or watches.
    /// </summary>
    internal static class Processes
    {
        internal class ProcessManager
        {
            /// <summary>
            /// Used to find running helpers by process name and, with ".exe" added, to build the
            /// helper's path in the service's base directory.
            /// </summary>
            internal const string HelperName = "ContextServiceHelper";
            internal const string DttProcessName = "dtt.exe";
            /// <summary>
            /// Passed to CreateProcessAsUser so that a console program gets no console window.
            /// </summary>
            private const uint CREATE_NO_WINDOW = 0x08000000;

            /// <summary>
            /// Once true, StartHelper returns at once, so no helper is started while the service
            /// exits.
            /// </summary>
            internal bool serviceExiting = false;
            private ManagementEventWatcher dttWatcher;
            private ManagementEventWatcher appWatcher;
            private Logger logger = new Logger();

            /// <summary>
            /// The field order must match the Win32 STARTUPINFOW structure, and cb must hold its
            /// marshalled size.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            private struct STARTUPINFO
            {
                public int cb;
                public string lpReserved, lpDesktop, lpTitle;
                public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
                public short wShowWindow, cbReserved2;
                public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
            }

            /// <summary>
            /// Receives the new process and thread handles, which the caller has to close.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            private struct PROCESS_INFORMATION
            {
                public IntPtr hProcess, hThread;
                public int dwProcessId, dwThreadId;
            }

            [DllImport("kernel32.dll")]
            private static extern uint WTSGetActiveConsoleSessionId();

            [DllImport("wtsapi32.dll", SetLastError = true)]
            private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

            [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            private static extern bool CreateProcessAsUser(IntPtr token, string applicationName, string commandLine, IntPtr processAttributes, IntPtr threadAttributes,
                bool inheritHandles, uint creationFlags, IntPtr environment, string currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

            [DllImport("kernel32.dll")]
            private static extern bool CloseHandle(IntPtr handle);

            /// <summary>
            /// Starts the helper in the console session unless it runs already.
            /// </summary>
            internal void StartHelper()
            {
                // GetProcessesByName sees processes in every session, so a helper running for
                // another user also stops a new start.
                if (serviceExiting || Process.GetProcessesByName(HelperName).Length > 0)
                {
                    return;
                }
                string helper = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, HelperName + ".exe");
                // The path is quoted so a base directory with spaces is not split when the command
                // line is parsed, since no application name is passed.
                if (StartInUserSession("\"" + helper + "\""))
                {
                    logger.Info("Helper started");
                }
                else
                {
                    logger.Error("Helper could not be started");
                }
            }

            internal void KillHelper()
            {
                // Every process with the helper name is killed; a failure on one, such as one that
                // has already exited, is logged and the loop goes on.
                foreach (Process helper in Process.GetProcessesByName(HelperName))
                {
                    try
                    {
                        helper.Kill();
                        logger.Info("Helper killed");
                    }
                    catch (Exception e)
                    {
                        logger.Debug("Helper kill failed: " + e.Message);
                    }
                }
            }

            /// <summary>
            /// Opens the client application through its protocol in the user's session.
            /// </summary>
            internal void LaunchAppUsingProtocol()
            {
                string appName = Settings.features.appFeatures.AppName;
                // For the default name the command line is "explorer.exe ContextApp:", which hands
                // the URI to the handler registered for that scheme.
                if (!StartInUserSession("explorer.exe " + appName + ":"))
                {
                    logger.Error("Launching " + appName + " failed");
                }
            }

            /// <summary>
            /// Creation and deletion events of the processes with this name, looked for every
            /// interval seconds. The name is quoted as a WQL string.
            /// </summary>
            internal string GetProcessQuery(string processName, int interval)
            {
                // Backslashes are doubled before quotes are escaped; the other order would double
                // the backslash put before each quote. Example: O'Brien.exe becomes O\'Brien.exe.
                string quotedName = processName.Replace("\\", "\\\\").Replace("'", "\\'");
                // __InstanceOperationEvent is the parent of the creation, deletion and
                // modification events, so all three match; WITHIN 5 makes WMI poll every five
                // seconds.
                return "SELECT * FROM __InstanceOperationEvent WITHIN " + interval + " WHERE TargetInstance ISA 'Win32_Process' AND TargetInstance.Name = '" + quotedName + "'";
            }

            /// <summary>
            /// Tells the application client whether DTT runs, then keeps telling it on every change.
            /// </summary>
            internal void GetInitialDttStatus()
            {
                bool running = false;
                using (var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT Name FROM Win32_Process"))
                {
                    foreach (ManagementObject process in searcher.Get())
                    {
                        // The |= keeps running true once any process name equals dtt.exe ignoring
                        // case; a null Name counts as no match.
                        running |= string.Equals(process["Name"]?.ToString(), DttProcessName, StringComparison.OrdinalIgnoreCase);
                    }
                }
                DispatchDttStatus(running);
                // The watcher is made only once, so later calls, such as those from
                // AppWatcherStart, redo the scan and dispatch without adding watchers.
                if (dttWatcher == null)
                {
                    dttWatcher = new ManagementEventWatcher("root\\CIMV2", GetProcessQuery(DttProcessName, 5));
                    // A creation event dispatches the started event; every other matching event,
                    // deletion included, dispatches DttUnavailable.
                    dttWatcher.EventArrived += (sender, e) => DispatchDttStatus(e.NewEvent.ClassPath.ClassName == "__InstanceCreationEvent");
                    dttWatcher.Start();
                }
            }

            internal void DttWatcherStop()
            {
                dttWatcher?.Stop();
                dttWatcher?.Dispose();
                dttWatcher = null;
            }

            /// <summary>
            /// A client application that starts is told the DTT status.
            /// </summary>
            internal void AppWatcherStart()
            {
                if (appWatcher == null)
                {
                    // AppName is read when the watcher is made; a later change of AppName leaves a
                    // running watcher on the old name.
                    appWatcher = new ManagementEventWatcher("root\\CIMV2", GetProcessQuery(Settings.features.appFeatures.AppName + ".exe", 5));
                    appWatcher.EventArrived += (sender, e) =>
                    {
                        // Only creation triggers a fresh scan, so a client that has just started
                        // is told the current DTT status; its exit is ignored.
                        if (e.NewEvent.ClassPath.ClassName == "__InstanceCreationEvent")
                        {
                            GetInitialDttStatus();
                        }
                    };
                    appWatcher.Start();
                }
            }

            internal void AppWatcherStop()
            {
                appWatcher?.Stop();
                appWatcher?.Dispose();
                appWatcher = null;
            }

            private void DispatchDttStatus(bool running)
            {
                if (running)
                {
                    ServiceDispatcher.Dispatch(EventType.EVENT_DTT_STARTED, ServiceDispatcher.ContextType.PROCESS);
                }
                else
                {
                    ServiceDispatcher.Dispatch(ErrorType.DttUnavailable, ServiceDispatcher.ContextType.PROCESS);
                }
            }

            private bool StartInUserSession(string commandLine)
            {
                IntPtr token;
                // WTSQueryUserToken fails when no user is logged on at the console or the caller
                // lacks the needed privilege; the Win32 error is logged and false returned.
                if (!WTSQueryUserToken(WTSGetActiveConsoleSessionId(), out token))
                {
                    logger.Debug("No user session: " + Marshal.GetLastWin32Error());
                    return false;
                }
                try
                {
                    // lpDesktop "winsta0\default" puts the process on the interactive desktop of
                    // the user's session.
                    STARTUPINFO startupInfo = new STARTUPINFO { cb = Marshal.SizeOf(typeof(STARTUPINFO)), lpDesktop = "winsta0\\default" };
                    PROCESS_INFORMATION processInformation;
                    // A null environment gives the child the service's environment block, and a
                    // null directory the service's current directory.
                    if (!CreateProcessAsUser(token, null, commandLine, IntPtr.Zero, IntPtr.Zero, false, CREATE_NO_WINDOW, IntPtr.Zero, null, ref startupInfo, out processInformation))
                    {
                        logger.Debug("CreateProcessAsUser failed: " + Marshal.GetLastWin32Error());
                        return false;
                    }
                    // Both handles are closed at once; the process keeps running but is not
                    // followed afterwards.
                    CloseHandle(processInformation.hThread);
                    CloseHandle(processInformation.hProcess);
                    return true;
                }
                finally
                {
                    // The token is closed in finally, so it is released on success and on every
                    // failure path.
                    CloseHandle(token);
                }
            }
        }
    }
}

/*
 * Turns WMI power management events into standby notifications for the service.
 * RegisterPowerNotifications starts a watcher on Win32_PowerManagementEvent whose events reach
 * OnPowerEvent, which calls the ContextService method for entering or leaving standby.
 * UnregisterFromPowerNotifications stops the watcher, disposes it and drops it.
 */
using System;
using System.Management;

namespace ContextService
{
    /// <summary>
    /// Watches the OS power events (Win32_PowerManagementEvent) and tells the service when the
    /// system enters or leaves standby.
    /// </summary>
    internal class PowerNotificationManager
    {
        private const int EnteringSuspend = 4;
        private const int ResumeFromSuspend = 7;

        private ContextService contextService;
        private ManagementEventWatcher powerEventWatcher;
        private Logger logger = new Logger();

        internal PowerNotificationManager(ContextService contextService)
        {
            this.contextService = contextService;
        }

        internal void RegisterPowerNotifications()
        {
            powerEventWatcher = new ManagementEventWatcher("root\\CIMV2", "SELECT * FROM Win32_PowerManagementEvent");
            powerEventWatcher.EventArrived += OnPowerEvent;
            powerEventWatcher.Start();
            logger.Debug("Registered for power notifications");
        }

        internal void UnregisterFromPowerNotifications()
        {
            // The null-conditional calls let unregister run before any register or twice in a row;
            // clearing the field makes a later call do nothing.
            powerEventWatcher?.Stop();
            powerEventWatcher?.Dispose();
            powerEventWatcher = null;
        }

        private void OnPowerEvent(object sender, EventArrivedEventArgs e)
        {
            try
            {
                // Only EventType 4 and 7 lead to a call; every other event type is ignored.
                int eventType = Convert.ToInt32(e.NewEvent["EventType"]);
                if (eventType == EnteringSuspend)
                {
                    contextService.OnEnteringConnectedStandby();
                }
                else if (eventType == ResumeFromSuspend)
                {
                    contextService.OnExitingConnectedStandby();
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the conversion or from the service methods are logged here
                // instead of leaving the event handler.
                logger.Error("Power event error");
                logger.Debug(ex.Message);
            }
        }
    }
}

namespace ContextService
{
    /// <summary>
    /// Applies the external monitor settings of the lock and wake features when a monitor is
    /// attached or detached.
    /// </summary>
    internal class Options
    {
        private Logger logger = new Logger();
        private static bool approachOffForExternalMonitor = false;

        /// <summary>
        /// A dim or lock under way is called off when an external monitor now forbids locking.
        /// </summary>
        internal void ApplyExternalMonitorOptionsForLock()
        {
            LockFeatures lockFeatures = Settings.features.lockFeatures;
            bool lockAllowed = !SensorStatus.externalMonitorConnected || !lockFeatures.ExternalMonitor || lockFeatures.EnableLockWithExternalMonitor;
            WalkAwayLock walkAwayLock = WalkAwayLock.GetInstance();
            if (!lockAllowed && (walkAwayLock.sysLockingState == WalkAwayLock.LockingState.DimInProgress || walkAwayLock.sysLockingState == WalkAwayLock.LockingState.LockInProgress))
            {
                logger.Debug("External monitor connected, lock aborted");
                walkAwayLock.sysLockingState = WalkAwayLock.LockingState.LockAbort;
                walkAwayLock.TerminateDimAndLock();
                SensingManager.GetInstance().DisableActivitySensors();
            }
        }

        /// <summary>
        /// Approach sensing is turned off while an external monitor forbids waking, and back on
        /// when it no longer does; what turned it off for other reasons stays as it is.
        /// </summary>
        internal void ApplyExternalMonitorOptionsForWake()
        {
            SensingManager sensingManager = SensingManager.GetInstance();
            if (!sensingManager.IsNearFeatureEnabled())
            {
                return;
            }
            if (!SensorStatus.ExternalMonitorWakeEnabled())
            {
                if (sensingManager.IsHumanApproachProviderEnabled())
                {
                    logger.Debug("External monitor connected, human approach disabled");
                    sensingManager.DisableHumanApproachProvider();
                    approachOffForExternalMonitor = true;
                }
            }
            else if (approachOffForExternalMonitor)
            {
                sensingManager.EnableHumanApproachProvider();
                approachOffForExternalMonitor = false;
            }
        }
    }
}

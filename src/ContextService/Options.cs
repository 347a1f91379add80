namespace ContextService
{
    /// <summary>
    /// Applies the external monitor settings of the lock and wake features when a monitor is
    /// attached or detached.
    /// </summary>
    internal class Options
    {
        private Logger logger = new Logger();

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
        /// Approach sensing runs only while waking is allowed with the monitors attached.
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
                logger.Debug("External monitor connected, human approach disabled");
                sensingManager.DisableHumanApproachProvider();
            }
            else
            {
                sensingManager.EnableHumanApproachProvider();
            }
        }
    }
}

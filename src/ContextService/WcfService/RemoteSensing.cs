/*
 * Implements the WCF service the client applications call, as one shared instance that may run
 * calls at the same time. SetOption and GetOptions first store the caller's callback channel in
 * the static field for the named feature type. SetOption finds the property by its tag name on the
 * feature group, converts and stores the value, applies its effect through ApplySetting, saves the
 * whole Features object globally or for the user and dispatches the result; GetOptions returns the
 * group as JSON. GetHumanPresenceStatus derives a presence value from the lock state, the
 * proximity reading or the whole platform. Failures are dispatched and returned as serialized
 * Error objects.
 */
using ContextService.Dispatcher;
using ContextService.NoLockOnPresence;
using com.intel.context.item;
using com.intel.context.providers.away;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Reflection;
using System.ServiceModel;

namespace ContextService.WcfService
{
    /// <summary>
    /// Serves the client applications. Each call registers the caller's callback for the feature
    /// type it names; answers and errors go back through ServiceDispatcher.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class RemoteSensing : IRemoteSensing
    {
        /// <summary>
        /// Each field holds the callback of the client that last called SetOption or GetOptions for
        /// that feature type; a later caller replaces it.
        /// </summary>
        internal static IRemoteSensingCallback WALawayContextListenerCallback = null;
        internal static IRemoteSensingCallback WOAnearContextListenerCallback = null;
        internal static IRemoteSensingCallback NoLPContextListenerCallback = null;
        internal static IRemoteSensingCallback AdaptiveDimmingContextListenerCallback = null;
        internal static IRemoteSensingCallback ApplicationContextListenerCallback = null;
        private Logger logger = new Logger();
        private Options options = new Options();

        /// <summary>
        /// Sets one setting of the feature group by its tag name, applies it and saves the settings
        /// for the user (LOCAL) or for everyone (GLOBAL).
        /// </summary>
        public object SetOption(FeatureType featureType, string propertName, object value, SettingsAccessType settingsMode)
        {
            // Registration comes before any check, so even a failing call leaves the caller's
            // callback registered.
            RegisterCallback(featureType);
            try
            {
                // The group belongs to the object GetFeatures returns, the features in force, so
                // setting the property changes them in place before they are saved.
                Features features = Settings.GetFeatures();
                object group = FeatureGroup(features, featureType);
                // The lookup is by exact, case-sensitive name; an unknown feature type and an
                // unknown name both end in SetOptionError.
                PropertyInfo property = group?.GetType().GetProperty(propertName);
                if (property == null)
                {
                    return DispatchError(ErrorType.SetOptionError, "Unknown setting " + propertName, featureType);
                }

                // A string for a non-string property is parsed as JSON, e.g. "true" becomes bool
                // true and "[\"WalkAwayLock\"]" a List<string>; other values go through JToken,
                // e.g. a long 30 becomes an int. A string that does not parse throws into the
                // catch.
                object newValue = value is string && property.PropertyType != typeof(string)
                    ? JsonConvert.DeserializeObject((string)value, property.PropertyType)
                    : JToken.FromObject(value).ToObject(property.PropertyType);
                // Values are compared as JSON, so lists with the same items in the same order
                // count as unchanged; null is compared as an empty string.
                bool changed = !JToken.DeepEquals(JToken.FromObject(property.GetValue(group) ?? ""), JToken.FromObject(newValue ?? ""));
                // The value is stored and later saved even when it is unchanged.
                property.SetValue(group, newValue);

                // ApplySetting runs after the property is set because Options reads the new value
                // from Settings.features, the same object GetFeatures returned.
                ResponseStatus status = ApplySetting(featureType, propertName, newValue, changed);
                if (settingsMode == SettingsAccessType.GLOBAL)
                {
                    // GLOBAL writes the global file and makes it the file in use; any other mode
                    // saves through UserSettings.
                    Settings.SaveFeatureSettingsToJson(features, null);
                }
                else
                {
                    new UserSettings().SaveSettings(features);
                }

                logger.Info("SetOption " + featureType + "." + propertName + ": " + status);
                ServiceDispatcher.Dispatch(featureType, status);
                // The status goes to the feature's client and is also returned as JSON.
                return JsonConvert.SerializeObject(status);
            }
            catch (Exception e)
            {
                logger.Debug(e.Message);
                return DispatchError(ErrorType.SetOptionError, "Error setting " + propertName + ": " + e.Message, featureType);
            }
        }

        public object GetOptions(FeatureType featureType, SettingsAccessType settingsMode)
        {
            RegisterCallback(featureType);
            // Unlike SetOption, an unknown feature type here gives GetOptionsError; a known group
            // is serialized as it stands in the features in force.
            object group = FeatureGroup(Settings.GetFeatures(), featureType);
            if (group == null)
            {
                return DispatchError(ErrorType.GetOptionsError, "Unknown feature type " + featureType, featureType);
            }
            return JsonConvert.SerializeObject(group);
        }

        /// <summary>
        /// POLICY is where the lock stands, SENSOR the last presence reading, PLATFORM all sensors
        /// together.
        /// </summary>
        public object GetHumanPresenceStatus(HumanPresenceStatusType presenceType)
        {
            // INVALID remains for a type with no case, and for SENSOR when the away sensor is in
            // error or there is no proximity reading.
            HumanPresenceStatus status = HumanPresenceStatus.INVALID;
            switch (presenceType)
            {
                case HumanPresenceStatusType.POLICY:
                    // Locked maps to NOT_PRESENT, a dim or lock under way to DISENGAGED, and any
                    // other state, LockAbort included, to ENGAGED.
                    switch (WalkAwayLock.GetInstance().sysLockingState)
                    {
                        case WalkAwayLock.LockingState.Locked:
                            status = HumanPresenceStatus.NOT_PRESENT;
                            break;
                        case WalkAwayLock.LockingState.DimInProgress:
                        case WalkAwayLock.LockingState.LockInProgress:
                            status = HumanPresenceStatus.DISENGAGED;
                            break;
                        default:
                            status = HumanPresenceStatus.ENGAGED;
                            break;
                    }
                    break;
                case HumanPresenceStatusType.SENSOR:
                    // The dictionary is read under a lock on itself.
                    lock (SensorStatus.sensorStatus)
                    {
                        PresenceState presence;
                        if (!SensorStatus.IsInAwayErrorState && SensorStatus.sensorStatus.TryGetValue(ContextType.PROXIMITY, out presence))
                        {
                            // Any reading other than Away counts as ENGAGED.
                            status = presence == PresenceState.Away ? HumanPresenceStatus.NOT_PRESENT : HumanPresenceStatus.ENGAGED;
                        }
                    }
                    break;
                case HumanPresenceStatusType.PLATFORM:
                    status = SensorStatus.EvaluateSystemActive() == PresenceState.Away ? HumanPresenceStatus.NOT_PRESENT : HumanPresenceStatus.ENGAGED;
                    break;
            }
            return JsonConvert.SerializeObject(status);
        }

        private ResponseStatus ApplySetting(FeatureType featureType, string name, object value, bool changed)
        {
            SensingManager sensingManager = SensingManager.GetInstance();
            NoLockOnPresenceController noLockOnPresence = NoLockOnPresenceController.GetInstance();
            // An unchanged value causes no side effect and reports NO_CHANGE.
            if (!changed)
            {
                return ResponseStatus.NO_CHANGE;
            }
            // The key joins the feature type name and the tag, e.g. "LOCK.WALEnabled"; a setting
            // with no case here only takes effect through the stored value.
            switch (featureType.ToString() + "." + name)
            {
                case "LOCK.WALEnabled":
                    if ((bool)value) sensingManager.EnableAwayFeature(); else sensingManager.DisableAwayFeature();
                    return (bool)value ? ResponseStatus.ENABLE_SUCCESS : ResponseStatus.DISABLE_SUCCESS;
                case "WAKE.WOAEnabled":
                    if ((bool)value) sensingManager.EnableNearFeature(); else sensingManager.DisableNearFeature();
                    return (bool)value ? ResponseStatus.ENABLE_SUCCESS : ResponseStatus.DISABLE_SUCCESS;
                case "NOLOCKONPRESENCE.NLoPEnabled":
                    // The result of enabling or disabling picks the status; false throws, so
                    // SetOption reports SetOptionError and skips saving.
                    if ((bool)value ? noLockOnPresence.EnableNoLockOnPresence() : noLockOnPresence.DisableNoLockOnPresence())
                    {
                        return (bool)value ? ResponseStatus.ENABLE_SUCCESS : ResponseStatus.DISABLE_SUCCESS;
                    }
                    throw new InvalidOperationException("no lock on presence could not be changed");
                case "NOLOCKONPRESENCE.EnableOnBattery":
                case "NOLOCKONPRESENCE.LowBatteryRemainingMinutesLimit":
                case "NOLOCKONPRESENCE.LowBatteryRemainingPercentageLimit":
                    noLockOnPresence.ApplyBatterySettings();
                    break;
                case "NOLOCKONPRESENCE.WaitInterval":
                    // The cast needs the converted value to be a boxed int.
                    noLockOnPresence.ApplyNLoPWaitIntervalSetting((int)value);
                    break;
                case "LOCK.ExternalMonitor":
                case "LOCK.EnableLockWithExternalMonitor":
                    options.ApplyExternalMonitorOptionsForLock();
                    break;
                case "WAKE.ExternalMonitor":
                case "WAKE.EnableWakeWithExternalMonitor":
                    options.ApplyExternalMonitorOptionsForWake();
                    break;
            }
            // Battery, wait interval, external monitor and unlisted settings all end here and
            // report ENABLE_SUCCESS.
            return ResponseStatus.ENABLE_SUCCESS;
        }

        private static object FeatureGroup(Features features, FeatureType featureType)
        {
            switch (featureType)
            {
                case FeatureType.LOCK: return features.lockFeatures;
                case FeatureType.WAKE: return features.wakeFeatures;
                case FeatureType.APPLICATION: return features.appFeatures;
                case FeatureType.NOLOCKONPRESENCE: return features.NLoPFeatures;
                case FeatureType.ADAPTIVEDIMMING: return features.adaptiveDimmingFeatures;
                // Any feature type not listed gives null, which both callers treat as an error.
                default: return null;
            }
        }

        private object DispatchError(ErrorType errorType, string description, FeatureType featureType)
        {
            // The error is logged, dispatched to the feature's client and returned as JSON.
            Error error = new Error { ErrorType = errorType, Description = description };
            logger.Error(description);
            ServiceDispatcher.Dispatch(error, featureType);
            return JsonConvert.SerializeObject(error);
        }

        /// <summary>
        /// The calling client's callback answers for this feature type from now on.
        /// </summary>
        private static void RegisterCallback(FeatureType featureType)
        {
            // OperationContext.Current is null outside a WCF call, and then nothing is registered.
            IRemoteSensingCallback callback = OperationContext.Current?.GetCallbackChannel<IRemoteSensingCallback>();
            if (callback == null)
            {
                return;
            }
            // Only these five types have a field; any other type registers nothing.
            switch (featureType)
            {
                case FeatureType.LOCK: WALawayContextListenerCallback = callback; break;
                case FeatureType.WAKE: WOAnearContextListenerCallback = callback; break;
                case FeatureType.NOLOCKONPRESENCE: NoLPContextListenerCallback = callback; break;
                case FeatureType.ADAPTIVEDIMMING: AdaptiveDimmingContextListenerCallback = callback; break;
                case FeatureType.APPLICATION: ApplicationContextListenerCallback = callback; break;
            }
        }
    }
}

//Vital Flat Data Structures

using com.intel.context.error;

namespace ContextService {
  /// <summary>
  /// Values start at 1, so 0, the default of FeatureType, matches no named member; the error
  /// Dispatch in ServiceDispatcher takes 0 as its default and routes it to its fallback branch.
  /// </summary>
  public enum FeatureType {
    LOCK = 1,
    WAKE,
    APPLICATION,
    NOLOCKONPRESENCE,
    ADAPTIVEDIMMING,
    Undefined
  }

  /// <summary>
  /// ServiceDispatcher compares an item's string form to these member names, ignoring case, so
  /// renaming EVENT_WAL or EVENT_WOA changes which events get through.
  /// </summary>
  public enum EventType {
    EVENT_EXTERNAL_MONITOR = 1,
    EVENT_WAL,
    EVENT_WOA,
    PROXIMITY,
    EVENT_SERVICE_RECOVERED,
    EVENT_DTT_STARTED,
    UNKNOWN
  }

  public enum UserSensorPrivacySwitchStatus {
    Clear = 0,
    Failure,
    Success,
    NoSensorChangeRequired
  }

  public enum ResponseStatus {
    ENABLE_SUCCESS = 0,
    DISABLE_SUCCESS,
    NO_CHANGE,
    UNKNOWN
  }

  public enum ErrorType {
    ServiceVersionIncompatible = 0,
    ServiceStopped,
    ServiceUnavailable,
    ServiceRecoveryInProgress,
    EnableError,
    DisableError,
    GetOptionsError,
    SetOptionError,
    DttUnavailable,
    Success
  }
}

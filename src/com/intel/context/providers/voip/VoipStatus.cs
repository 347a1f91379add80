/*
 * Enumerates call states and presence states for a voip provider; CallStatus starts at
 * Disconnected and LyncStatus at Invalid, both 0, so an unset value reads as those.
 */
namespace com.intel.context.providers.voip {
  public enum CallStatus {
    Disconnected = 0,
    Connecting,
    Notified,
    Joining,
    ConnectingToCaller,
    Connected,
    Suspended,
    OnHold,
    Forwarding,
    Transferring,
    Disconnecting,
    Invalid
  }

  public enum LyncStatus {
    Invalid = 0,
    None,
    Free,
    FreeIdle,
    Busy,
    BusyIdle,
    DoNotDisturb,
    TemporarilyAway,
    Away,
    Offline,
    Uninitialized,
    SignedOut,
    SigningIn,
    SignedIn,
    SigningOut,
    ShuttingDown,
    Initializing,
    InProgress
  }
}

/*
 * Defines byte-sized values for AC line status and battery flags; in both enums, 255 marks an
 * unknown state.
 */
using Microsoft.Win32;
using ContextService.WcfService;

namespace SystemPower {
  public enum ACLineStatus : byte {
    Offline = 0,
    Online = 1,
    Unknown = 255
  };

  public enum BatteryFlag : byte {
    High = 1,
    Low = 2,
    Critical = 4,
    Charging = 8,
    NoSystemBattery = 128,
    Unknown = 255
  };
}

/*
 * Defines the kinds of presence query, the presence states and the settings scopes used by the
 * remote sensing contract.
 */
using System.Xml.Serialization;
using ContextService;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace ContextService {
  #region Structures

  public enum HumanPresenceStatusType {
    POLICY = 0,
    SENSOR = 1,
    PLATFORM = 2
  }

  public enum HumanPresenceStatus {
    NOT_PRESENT = 0,
    DISENGAGED = 1,
    ENGAGED = 2,
    FACE_ENGAGED = 3,
    /// <summary>
    /// INVALID sits at 99, well apart from the real states 0 to 3.
    /// </summary>
    INVALID = 99
  }

  public enum SettingsAccessType {
    LOCAL = 0,
    GLOBAL = 1,
    RESERVED = 2
  }

  #endregion
}

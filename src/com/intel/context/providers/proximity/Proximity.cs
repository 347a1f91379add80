/*
 * Proximity provider on the shared Windows sensor base. It uses the human proximity sensor type by
 * default, reports HW_PROXIMITY_SENSOR_NOT_FOUND when no sensor matches, and reads five presence
 * fields from each report. ProximityOptions adds nothing, so proximity is tuned only through the
 * base options: sensor type, sensor id, interval and sensitivity.
 */
using System;

using Windows7.Sensors;

using com.intel.context.error;
using com.intel.context.item;
using com.intel.context.providers.customwin7;

namespace com.intel.context.providers.proximity
{
    public class Proximity
    {
        /// <summary>
        /// Fused presence of all inputs of the sensor; 0 is nobody present.
        /// </summary>
        public int Fusion { get; set; }

        public bool HumanPresence { get; set; }

        public bool WakeCapable { get; set; }

        /// <summary>
        /// 0 when the sensor does not rate its presence readings.
        /// </summary>
        public int PresenceConfidence { get; set; }

        public bool WakeEvent { get; set; }
    }

    public class ProximityItem : Item
    {
        public Proximity Proximity { get; set; }
    }

    public class ProximityOptions : CustomSensorWin7Options
    {
    }

    public class ProximityProvider : CustomSensorWin7Provider
    {
        protected override ContextType Type => ContextType.PROXIMITY;

        protected override Guid DefaultSensorType => SensorTypes.HumanProximity;

        protected override ErrorCode NotFoundCode => ErrorCode.HW_PROXIMITY_SENSOR_NOT_FOUND;

        protected override Item ToItem(SensorDataReport report)
        {
            // Each field is read separately, with a default of 0 or false when it is missing. A
            // sensor that exposes only some fields still yields a full item. Fusion 0 and
            // PresenceConfidence 0 cannot be told apart from a missing field.
            return new ProximityItem
            {
                Proximity = new Proximity
                {
                    Fusion = ReadInt(report, SensorPropertyKeys.SENSOR_DATA_TYPE_PRESENCE_FUSION),
                    HumanPresence = ReadBool(report, SensorPropertyKeys.SENSOR_DATA_TYPE_HUMAN_PRESENCE),
                    WakeCapable = ReadBool(report, SensorPropertyKeys.SENSOR_DATA_TYPE_WAKE_CAPABLE),
                    PresenceConfidence = ReadInt(report, SensorPropertyKeys.SENSOR_DATA_TYPE_PRESENCE_CONFIDENCE),
                    WakeEvent = ReadBool(report, SensorPropertyKeys.SENSOR_DATA_TYPE_WAKE_EVENT)
                }
            };
        }
    }
}

/*
 * Lid provider on the shared Windows sensor base. It uses the lid sensor type by default, reports
 * a missing sensor as HW_LID_SENSOR_NOT_FOUND, and copies the lid mode field of each report into a
 * LidItem.
 */
using System;

using Windows7.Sensors;

using com.intel.context.error;
using com.intel.context.item;
using com.intel.context.providers.customwin7;

namespace com.intel.context.providers.lid
{
    public class Lid
    {
        /// <summary>
        /// Posture of the device as the lid sensor numbers it.
        /// </summary>
        public int LidMode { get; set; }
    }

    public class LidItem : Item
    {
        public Lid Lid { get; set; }
    }

    public class LidProvider : CustomSensorWin7Provider
    {
        protected override ContextType Type => ContextType.LID;

        protected override Guid DefaultSensorType => SensorTypes.Lid;

        protected override ErrorCode NotFoundCode => ErrorCode.HW_LID_SENSOR_NOT_FOUND;

        protected override Item ToItem(SensorDataReport report)
        {
            // LidMode keeps the sensor's raw number and is 0 when the field is missing.
            return new LidItem { Lid = new Lid { LidMode = ReadInt(report, SensorPropertyKeys.SENSOR_DATA_TYPE_LID_MODE) } };
        }
    }
}

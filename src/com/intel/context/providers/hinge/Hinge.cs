/*
 * Hinge provider on the shared Windows sensor base. It uses the hinge sensor type unless the
 * options name another, reports a missing sensor as HW_HINGE_SENSOR_NOT_FOUND, and maps the angle
 * field of each report into a HingeItem.
 */
using System;

using Windows7.Sensors;

using com.intel.context.error;
using com.intel.context.item;
using com.intel.context.providers.customwin7;

namespace com.intel.context.providers.hinge
{
    public class Hinge
    {
        /// <summary>
        /// Angle between lid and base in degrees.
        /// </summary>
        public int HingeAngle { get; set; }
    }

    public class HingeItem : Item
    {
        public Hinge Hinge { get; set; }
    }

    public class HingeProvider : CustomSensorWin7Provider
    {
        protected override ContextType Type => ContextType.HINGE;

        protected override Guid DefaultSensorType => SensorTypes.Hinge;

        protected override ErrorCode NotFoundCode => ErrorCode.HW_HINGE_SENSOR_NOT_FOUND;

        protected override Item ToItem(SensorDataReport report)
        {
            // A report without the angle field gives an angle of 0 rather than an error.
            return new HingeItem { Hinge = new Hinge { HingeAngle = ReadInt(report, SensorPropertyKeys.SENSOR_DATA_TYPE_HINGE_ANGLE) } };
        }
    }
}

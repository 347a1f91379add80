/*
 * Human approach provider on the shared Windows sensor base. It uses the human approach sensor
 * type by default, reports a missing sensor with the general DEVICE_NOT_FOUND code, and maps one
 * boolean field into each item.
 */
using System;

using Windows7.Sensors;

using com.intel.context.error;
using com.intel.context.item;
using com.intel.context.providers.customwin7;

namespace com.intel.context.providers.humanapproach
{
    public class HumanApproach
    {
        public bool isHumanDetected { get; set; }
    }

    public class HumanApproachItem : Item
    {
        public HumanApproach HumanApproach { get; set; }
    }

    public class HumanApproachProvider : CustomSensorWin7Provider
    {
        protected override ContextType Type => ContextType.HUMAN_APPROACH;

        protected override Guid DefaultSensorType => SensorTypes.HumanApproach;

        protected override ErrorCode NotFoundCode => ErrorCode.DEVICE_NOT_FOUND;

        protected override Item ToItem(SensorDataReport report)
        {
            // A missing field reads as false, so an absent value and "no human detected" look the
            // same.
            return new HumanApproachItem { HumanApproach = new HumanApproach { isHumanDetected = ReadBool(report, SensorPropertyKeys.SENSOR_DATA_TYPE_HUMAN_APPROACH) } };
        }
    }
}

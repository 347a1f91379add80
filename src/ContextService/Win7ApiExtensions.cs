/*
 * Switches event delivery of a Windows 7 sensor off and on by using reflection on its private
 * _iSensor interface to call SetEventSink. The lookups run once in the static constructor.
 * DisableEvents passes a null sink and skips a missing interface, and EnableEvents passes the
 * sensor itself.
 */
using System.Reflection;

using Windows7.Sensors;

namespace ContextService
{
    static class Win7ApiExtensions
    {
        private static readonly FieldInfo _iSensorFieldInfo;
        private static readonly MethodInfo _setEventSinkMethodInfo;

        static Win7ApiExtensions()
        {
            _iSensorFieldInfo = typeof(Sensor).GetField("_iSensor", BindingFlags.Instance | BindingFlags.NonPublic);
            _setEventSinkMethodInfo = _iSensorFieldInfo.FieldType.GetMethod("SetEventSink");
        }

        public static void DisableEvents(this Sensor sensor)
        {
            var iSensorInterface = _iSensorFieldInfo.GetValue(sensor);
            if (iSensorInterface != null)
            {
                _setEventSinkMethodInfo.Invoke(iSensorInterface, new object[] { null });
            }
        }

        public static void EnableEvents(this Sensor sensor)
        {
            var iSensorInterface = _iSensorFieldInfo.GetValue(sensor);
            _setEventSinkMethodInfo.Invoke(iSensorInterface, new object[] { sensor });
        }
    }
}

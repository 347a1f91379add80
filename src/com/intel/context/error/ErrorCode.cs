/*
 * Lists the codes a context error can carry, covering service start and binding, providers, cloud
 * access, sensors, FR_ providers and hardware sensors. Values count up from 0 in declaration
 * order, so inserting a member shifts every later number.
 */
namespace com.intel.context.error {
  public enum ErrorCode {
    SERVICE_START_ERROR = 0,
    SERVICE_SECURITY_ERROR,
    SERVICE_BOUND_ERROR,
    GENERIC_ERROR,
    PROVIDER_ERROR,
    PROVIDER_ERROR_DISABLED,
    PROVIDER_ERROR_NODATA,
    PROVIDER_ERROR_UNAVAILABLE,
    PROVIDER_ERROR_NOT_INITIALIZED,
    INVALID_PARAMETER,
    CLOUD_SERVICE_ERROR,
    CLOUD_SERVICE_UNAVAILABLE,
    CREDENTIALS_REQUIRED,
    SENSOR_NOT_FOUND,
    SENSOR_NOT_READY,
    FR_PROVIDER_ERROR_FOLDER_UNAVAILABLE,
    FR_PROVIDER_ERROR_MODELS_NOT_CREATED,
    FR_PROVIDER_ERROR_DLL_NOT_FOUND,
    FR_PROVIDER_ERROR_WRONG_DLL_VERSION,
    FR_PROVIDED_ERROR_REGISTERING_IMAGE,
    FR_PROVIDER_FRAME_CAPTURE_FAILED,
    FR_PROVIDER_FR_IN_PROGRESS,
    DEVICE_NOT_FOUND,
    HW_PROXIMITY_SENSOR_NOT_FOUND,
    HW_LID_SENSOR_NOT_FOUND,
    HW_HINGE_SENSOR_NOT_FOUND
  }
}

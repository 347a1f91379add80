/*
 * Declares the named-pipe WCF contract a client calls to read and write feature options and to
 * query presence. It also declares the callback contract the service uses to push successes,
 * events and errors back to that client.
 */
using System.ServiceModel;

namespace ContextService.WcfService {
  [ServiceContract(Namespace = "net.pipe://localhost/v1/sensing/hup", CallbackContract = typeof(IRemoteSensingCallback))]
  internal interface IRemoteSensing {
    [OperationContract(IsOneWay = false)]
    object SetOption(FeatureType featureType, string propertName, object value, SettingsAccessType settingsMode);

    [OperationContract(IsOneWay = false)]
    object GetOptions(FeatureType featureType, SettingsAccessType settingsMode);

    [OperationContract(IsOneWay = false)]
    object GetHumanPresenceStatus(HumanPresenceStatusType presenceType);
  }

  public interface IRemoteSensingCallback {
    /// <summary>
    /// These callbacks are one-way, so the service does not wait for the client and no reply comes
    /// back.
    /// </summary>
    [OperationContract(IsOneWay = true)]
    void OnSuccess(object state);

    [OperationContract(IsOneWay = true)]
    void OnEvent(object ExtMonitorEvent);

    [OperationContract(IsOneWay = true)]
    void OnError(FeatureType featureType, object state);
  }
}

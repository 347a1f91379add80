using System.ServiceModel;

namespace ContextService.WcfService {
  /// <summary>
  /// The helper contract is duplex: the service asks the helper, through the callback, to start and
  /// stop providers.
  /// </summary>
  [ServiceContract(Namespace = "net.pipe://localhost/v1/sensing/helper", CallbackContract = typeof(IHelperSensingCallback))]
  internal interface IHelperSensing {
    /// <summary>
    /// Two-way, so the caller waits until the connection is registered before sending one-way
    /// OnError and OnEvent calls.
    /// </summary>
    [OperationContract(IsOneWay = false)]
    void ConnectToService();

    [OperationContract(IsOneWay = true)]
    void OnError(object state);

    [OperationContract(IsOneWay = true)]
    void OnEvent(object item);
  }

  internal interface IHelperSensingCallback {
    /// <summary>
    /// These callbacks are two-way, so the service blocks until the helper has finished starting or
    /// stopping a provider.
    /// </summary>
    [OperationContract(IsOneWay = false)]
    void StartProvider(string ContextTypeUrn, object providerOptions);

    [OperationContract(IsOneWay = false)]
    void StopProvider(string ContextTypeUrn);
  }
}

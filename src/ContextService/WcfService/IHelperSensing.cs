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

    /// <summary>
    /// Runs a command that takes no arguments, such as playing a sound, and says whether it ran.
    /// </summary>
    [OperationContract(IsOneWay = false)]
    bool SendCommand(string commandUrn);

    /// <summary>
    /// Runs an enabled command with JSON arguments and answers its JSON result.
    /// </summary>
    [OperationContract(IsOneWay = false, Name = "SendCommandWithArguments")]
    object SendCommand(string commandUrn, string arguments);

    [OperationContract(IsOneWay = false)]
    void EnableCommand(string commandUrn, string commandOptions);

    [OperationContract(IsOneWay = false)]
    void DisableCommand(string commandUrn);

    /// <summary>
    /// Locks the session (true) or puts the user's session to standby (false).
    /// </summary>
    [OperationContract(IsOneWay = true)]
    void DoUserStandbyOrLock(bool lockSession);
  }
}

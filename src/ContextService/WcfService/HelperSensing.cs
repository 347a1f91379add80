/*
 * Serves as the service end of a two-way WCF connection with a helper process. ConnectToService
 * must run first: it stores the caller's callback channel in the shared handle, hooks that
 * channel's Closed and Faulted events, and asks the helper to start the VOIP provider when the
 * service reports it off. Afterwards the helper pushes calls in: OnEvent turns VOIP items into the
 * OS user-in-call setting, and OnError forwards errors other than VOIP ones. Any exception in
 * these three methods is sent to the dispatcher as an EnableError for the LOCK feature instead of
 * reaching the caller.
 */
using com.intel.context.item;
using com.intel.context.providers.voip;
using ContextService.Dispatcher;
using Newtonsoft.Json;
using System;
using System.ServiceModel;
using System.Threading;

namespace ContextService.WcfService
{
    /// <summary>
    /// One shared instance serves all calls concurrently, and the callback handle is static, so the
    /// most recent helper to connect replaces any earlier one, and only its channel clears it.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class HelperSensing : IHelperSensing
    {
        /// <summary>
        /// Written by ConnectToService and reset to null by the channel handlers below; it is null
        /// until a helper has connected.
        /// </summary>
        internal static IHelperSensingCallback CallbackHelperHandle = null;
        private Logger logger = new Logger();

        public void ConnectToService()
        {
            try
            {
                //Get Callback channel
                CallbackHelperHandle = OperationContext.Current.GetCallbackChannel<IHelperSensingCallback>();
                // The handlers are added to the channel of the current call, so each connection
                // gets its own pair, and a reconnect adds a new pair without removing the old one.
                OperationContext.Current.Channel.Closed += new EventHandler(Channel_Closed);
                OperationContext.Current.Channel.Faulted += new EventHandler(Channel_Faulted);
                // With output batching off, callback messages are not held back to be sent
                // together with later ones.
                OperationContext.Current.Channel.AllowOutputBatching = false;
                logger.Debug("Get connection call from Helper");
                logger.Debug("Voip provider state: " + SensingManager.GetInstance().IsVoipProviderEnabled());

                // The helper is asked to start the provider only when it is off on the service
                // side. The options object is default-constructed and sent as JSON.
                if (false == SensingManager.GetInstance().IsVoipProviderEnabled())
                {
                    VOIPOptions voipOption = new VOIPOptions();
                    //Start Provider in the helper
                    CallbackHelperHandle.StartProvider(ContextType.VOIP.Identifier, JsonConvert.SerializeObject(voipOption));
                    logger.Debug("Restart VOIP about restart Helper");
                }
            }
            catch (Exception ex)
            {
                logger.Debug(ex.Message);
                // This covers failures anywhere above, including the StartProvider callback, so
                // the helper's call itself does not fail.
                Error err = new Error();
                err.ErrorType = ErrorType.EnableError;
                err.Description = "Error in connecting to the service from helper process";
                logger.Error(err.Description);
                ServiceDispatcher.Dispatch(err, FeatureType.LOCK);
            }
        }

        /// <summary>
        /// Helper Channel Faulted event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Channel_Faulted(Object sender, EventArgs e)
        {
            logger.Debug("Helper Channel Faulted");
            // Clearing the handle stops further callbacks over a dead channel; a fresh
            // ConnectToService sets it again. A channel that a newer helper replaced clears nothing.
            Interlocked.CompareExchange(ref CallbackHelperHandle, null, sender as IHelperSensingCallback);
        }

        //Handle Channel Closed
        private void Channel_Closed(Object sender, EventArgs e)
        {
            logger.Debug("Helper Channel Closed");
            Interlocked.CompareExchange(ref CallbackHelperHandle, null, sender as IHelperSensingCallback);
        }

        public void OnError(object state)
        {
            try
            {
                Error err = new Error();
                err.ErrorType = ErrorType.EnableError;
                // A null state throws here, and the catch below reports it as a generic "Helper
                // error".
                err.Description = state.ToString();
                logger.Debug(err.Description);

                // A message holding the VOIP identifier anywhere, at its start too, is a VOIP error.
                if (err.Description.IndexOf(ContextType.VOIP.Identifier) >= 0)
                {
                    // VOIP errors stop at the log and are not dispatched, so they never reach the
                    // LOCK feature.
                    logger.Info("VOIP provider could not be enabled");
                    logger.Debug("VOIP Error message:" + err.Description);
                    logger.Debug("Removed Context type VOIP");
                }
                else
                {
                    logger.Info("There could be an error which is not related to VOIP");
                    ServiceDispatcher.Dispatch(err, FeatureType.LOCK);
                }
            }
            catch (Exception ex)
            {
                String message = "Exception thrown in OnError() from helper process";
                logger.Error(message);
                logger.Debug(ex.Message);
                ServiceDispatcher.Dispatch(new Error { ErrorType = ErrorType.EnableError, Description = "Helper error" }, FeatureType.LOCK);
            }
        }

        public void OnEvent(object item)
        {
            try
            {
                // Items whose text lacks the VOIP identifier fall through and are ignored without
                // any log entry.
                if (item.ToString().IndexOf(ContextType.VOIP.Identifier) >= 0)
                {

                    // A payload that does contain the identifier but fails to deserialize ends in
                    // the catch and is dispatched as an error.
                    VOIPItem newItem = JsonConvert.DeserializeObject<VOIPItem>(item.ToString());

                    logger.Debug("Get VOIP Item from Helper");
                    logger.Debug("VOIPEvent: " + item.ToString());

                    // The in-call flag is 1 only when both tests hold. For example, a Connected
                    // call with any Lync status other than Busy writes 0.
                    if ((newItem.VOIPCallStatus == CallStatus.Connected) && newItem.LyncStatus == LyncStatus.Busy)
                    {
                        logger.Debug("Lync call is connected = " + newItem.VOIPCallStatus);
                        logger.Debug("Lync call is in progress = " + newItem.LyncStatus);
                        PowerManagement.setOsFeatureSetting(PowerSettings.GUID_DTT_USER_IN_CALL, 1u);
                    }
                    else
                    {
                        logger.Debug("Lync call is not connected = " + newItem.VOIPCallStatus);
                        logger.Debug("Lync call is not in progress = " + newItem.LyncStatus);
                        PowerManagement.setOsFeatureSetting(PowerSettings.GUID_DTT_USER_IN_CALL, 0u);
                    }
                }
            }
            catch (Exception ex)
            {
                String message = "Error in OnEvent() from helper process";
                logger.Error(message);
                logger.Debug(ex.Message);
                ServiceDispatcher.Dispatch(new Error { ErrorType = ErrorType.EnableError, Description = message }, FeatureType.LOCK);
            }
        }
    }
}

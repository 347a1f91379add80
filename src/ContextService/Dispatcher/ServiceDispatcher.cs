/*
 * Routes service events, errors and response statuses to the client callbacks held on
 * RemoteSensing, and serializes each payload to JSON before the call. The event overload checks
 * the enabled-event names in the feature settings for each context type. The error overload picks
 * a callback by feature type or falls back to the first one registered. The response overload
 * sends only to the callback of the matching feature. Each overload makes its callback calls
 * inside a try block and logs any failure instead of rethrowing it.
 */
using Newtonsoft.Json;
using System.ServiceModel;
using ContextService.WcfService;
using ContextService.Listeners;
using System;

namespace ContextService.Dispatcher {
  internal class ServiceDispatcher {
    /// <summary>
    /// Selects the branch that the event Dispatch runs; its PROXIMITY is a separate type from
    /// EventType.PROXIMITY.
    /// </summary>
    internal enum ContextType {
      AWAY = 1,
      DISPLAY_INFORMATION,
      PROXIMITY,
      NEAR,
      PROCESS
    }

    private static Logger logger = new Logger();

    /// <summary>
    /// Dispatch WAL, WOA and External Monitor Connection or Disconnection event 
    /// </summary>
    /// <param name="item"></param>
    /// <param name="contextType"></param>
    internal static void Dispatch(object item, ContextType contextType) {
      try {
        // The enabled-event names checked in every branch come from these features; a null
        // features or appFeatures throws here and lands in the general catch.
        Features features = Settings.GetFeatures();

        if (contextType == ContextType.AWAY) //Lock On Leave(LOL) - aka - Walk Away Lock(WAL)
        {
          // The item is forwarded only when its string form equals "EVENT_WAL", ignoring case, and
          // the WalkAwayLock event is enabled; a null item throws in ToString and is logged by the
          // general catch.
          if (string.Equals(item.ToString(), EventType.EVENT_WAL.ToString(), StringComparison.OrdinalIgnoreCase)
              && features.appFeatures.EnabledEvents.Contains("WalkAwayLock")) {
            logger.Debug("Dispatch WAL event", item);
            RemoteSensing.WALawayContextListenerCallback?.OnEvent(JsonConvert.SerializeObject(item));
          }
        } else if (contextType == ContextType.DISPLAY_INFORMATION) //External Monitor - WAL, WOAN
        {
          logger.Debug("ExternalMonitor event enabled: " + features.appFeatures.EnabledEvents.Contains
                           ("ExternalMonitor"));
          if (features.appFeatures.EnabledEvents.Contains("ExternalMonitor")) {
            logger.Info("Dispatch WAL display info");
            // A display change goes to the walk-away callback if one is registered, otherwise to
            // the wake-on-approach callback, never to both; with neither registered, nothing is
            // sent.
            if (RemoteSensing.WALawayContextListenerCallback != null)
              RemoteSensing.WALawayContextListenerCallback?.OnEvent(JsonConvert.SerializeObject(item));
            else if (RemoteSensing.WOAnearContextListenerCallback != null) {
              RemoteSensing.WOAnearContextListenerCallback?.OnEvent(JsonConvert.SerializeObject(item));
            }
          }
        } else if (contextType == ContextType.PROXIMITY) {
          // Proximity items are not checked by value, only against the ProximityDistance setting,
          // and they go only to the walk-away callback.
          if (features.appFeatures.EnabledEvents.Contains("ProximityDistance")) {
            logger.Debug("Dispatch WAL  item", item);
            RemoteSensing.WALawayContextListenerCallback?.OnEvent(JsonConvert.SerializeObject(item));
          }
        } else if (contextType == ContextType.NEAR) {
          // Mirrors the AWAY branch: the item must read EVENT_WOA, ignoring case, and
          // WakeOnApproach must be enabled.
          if (string.Equals(item.ToString(), EventType.EVENT_WOA.ToString(), StringComparison.OrdinalIgnoreCase)
              && features.appFeatures.EnabledEvents.Contains("WakeOnApproach")) {
            logger.Debug("Dispatch WOA event", item);
            RemoteSensing.WOAnearContextListenerCallback?.OnEvent(JsonConvert.SerializeObject(item));
          }
        } else if (contextType == ContextType.PROCESS) {
          // Process status changes skip the enabled-event check entirely.
          logger.Debug("DTT process status changed: ", item);
          RemoteSensing.ApplicationContextListenerCallback?.OnEvent(JsonConvert.SerializeObject(item));
        }
      } catch (EndpointNotFoundException e) {
        logger.Error("EndpointNotFoundException, Error dispatching information about contexttype " + contextType);
        logger.Debug(e.Message + e.StackTrace);
      } catch (CommunicationException comEx) {
        logger.Error("CommunicationException, Error dispatching information about contexttype " + contextType);
        logger.Debug(comEx.Message + comEx.StackTrace);
      } catch (Exception e) {
        logger.Error("Error dispatching information about contexttype " + contextType);
        logger.Debug(e.Message + e.StackTrace);
      }
    }

    /// <summary>
    /// Dispatch error to client
    /// </summary>
    /// <param name="error"> error details </param>
    /// <param name="featureType"> feature type </param>
    internal static void Dispatch(Error error, FeatureType featureType = 0) {
      // This log line runs outside the try, so an exception thrown while reading error here
      // reaches the caller instead of being logged.
      logger.Debug(featureType + ": " + error.Description);
      try {
        // Each named feature goes only to its own callback; if that client has not registered, the
        // null-conditional call sends nothing.
        switch (featureType) {
        case FeatureType.LOCK:
          RemoteSensing.WALawayContextListenerCallback?.OnError(featureType, JsonConvert.SerializeObject(error));
          break;
        case FeatureType.WAKE:
          RemoteSensing.WOAnearContextListenerCallback?.OnError(featureType, JsonConvert.SerializeObject(error));
          break;
        case FeatureType.NOLOCKONPRESENCE:
          RemoteSensing.NoLPContextListenerCallback?.OnError(featureType, JsonConvert.SerializeObject(error));
          break;
        case FeatureType.ADAPTIVEDIMMING:
          RemoteSensing.AdaptiveDimmingContextListenerCallback?.OnError(featureType, JsonConvert.SerializeObject(error));
          break;
        case FeatureType.APPLICATION:
          RemoteSensing.ApplicationContextListenerCallback?.OnError(featureType, JsonConvert.SerializeObject(error));
          break;
        default:
          // An unnamed feature, such as the default 0 or Undefined, sends the error to the first
          // registered callback in this order, tagged with that callback's feature type rather
          // than the one passed in.
          if (RemoteSensing.WALawayContextListenerCallback != null) {
            RemoteSensing.WALawayContextListenerCallback.OnError(FeatureType.LOCK, JsonConvert.SerializeObject(error));
          } else if (RemoteSensing.WOAnearContextListenerCallback != null) {
            RemoteSensing.WOAnearContextListenerCallback.OnError(FeatureType.WAKE, JsonConvert.SerializeObject(error));
          } else if (RemoteSensing.NoLPContextListenerCallback != null) {
            RemoteSensing.NoLPContextListenerCallback.OnError(FeatureType.NOLOCKONPRESENCE,
                                                              JsonConvert.SerializeObject(error));
          } else if (RemoteSensing.AdaptiveDimmingContextListenerCallback != null) {
            RemoteSensing.AdaptiveDimmingContextListenerCallback.OnError(FeatureType.ADAPTIVEDIMMING,
                                                                         JsonConvert.SerializeObject(error));
          } else if (RemoteSensing.ApplicationContextListenerCallback != null) {
            RemoteSensing.ApplicationContextListenerCallback.OnError(FeatureType.APPLICATION,
                                                                     JsonConvert.SerializeObject(error));
          }

          break;
        }
      } catch
        (JsonSerializationException e) // This exception occurs while serializing the error/responsestatus object and there is no user response from UI to handle the exception.
      {
        logger.Debug(e.Message);
        logger.Error("Error in serializing Error object");
      } catch (Exception e) {
        logger.Error("Error in serializing Error object");
        logger.Debug(e.Message);
      }
    }

    /// <summary>
    /// Dispatch responsestatus to client
    /// </summary>
    /// <param name="featureType"> feature type </param>
    /// <param name="responseStatus"> response status details </param>
    internal static void Dispatch(FeatureType featureType, ResponseStatus responseStatus) {
      try {
        // An unmatched featureType, such as Undefined or 0, sends nothing and logs nothing.
        switch (featureType) {
        case FeatureType.LOCK:
          // With no string converter applied, the enum serializes as its number; for example,
          // NO_CHANGE becomes "2".
          RemoteSensing.WALawayContextListenerCallback?.OnSuccess(JsonConvert.SerializeObject(responseStatus));
          break;
        case FeatureType.WAKE:
          RemoteSensing.WOAnearContextListenerCallback?.OnSuccess(JsonConvert.SerializeObject(responseStatus));
          break;
        case FeatureType.NOLOCKONPRESENCE:
          RemoteSensing.NoLPContextListenerCallback?.OnSuccess(JsonConvert.SerializeObject(responseStatus));
          break;
        case FeatureType.ADAPTIVEDIMMING:
          RemoteSensing.AdaptiveDimmingContextListenerCallback?.OnSuccess(JsonConvert.SerializeObject(responseStatus));
          break;
        case FeatureType.APPLICATION:
          RemoteSensing.ApplicationContextListenerCallback?.OnSuccess(JsonConvert.SerializeObject(responseStatus));
          break;
        }
      } catch
        (JsonSerializationException e) // This exception occurs while serializing the error/responsestatus object and there is no user response from UI to handle the exception.
      {
        logger.Debug(e.Message);
        logger.Error("Error in serializing responsestatus object");
      } catch (Exception e) {
        logger.Error("Error in serializing responsestatus object");
        logger.Debug(e.Message);
      }
    }
  }
}

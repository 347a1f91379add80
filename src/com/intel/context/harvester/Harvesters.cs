/*
 * Declares two harvester interfaces with identical members: options, a listener-based subscription
 * to reading changes, a one-off current reading delivered to a listener, and Stop.
 */
using com.intel.context.listeners;
using com.intel.context.providers;

namespace com.intel.context.harvester {
  public interface ICloudHarvester {
    IProviderOptions Options { get; set; }

    void EnableReadingChanged(IContextListener listener);

    void Stop();

    void GetCurrentReading(IContextListener listener);
  }

  public interface IHarvester {
    IProviderOptions Options { get; set; }

    void EnableReadingChanged(IContextListener listener);

    void Stop();

    void GetCurrentReading(IContextListener listener);
  }
}

/*
 * Declares a provider that reports its context type, either streams readings to a listener or
 * fetches one on demand, and takes options. The options expose the sensing type both as a property
 * and as get and set methods.
 */
using com.intel.context.item;
using com.intel.context.listeners;

namespace com.intel.context.providers {
  public interface IProvider {
    ContextType getSupportedContextType();

    void Start(IContextListener listener, IProviderOptions options);

    void Stop();

    void Get(IContextListener listener, IProviderOptions options);
  }

  public interface IProviderOptions {
    SensingType SensingType { get; set; }

    bool LocalStorage { get; set; }

    bool CloudStorage { get; set; }

    string InputScenarioFile { get; set; }

    SensingType GetSensingType();

    void SetSensingType(SensingType sensingType);

    void SetDefaultOptions();
  }

  public enum SensingType {
    TIME_BASED = 0,
    EVENT_BASED
  }
}

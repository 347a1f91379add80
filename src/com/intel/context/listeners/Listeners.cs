/*
 * Declares callbacks for context results and errors; IContextListener receives an item, while
 * InitCallback only signals completion.
 */
using com.intel.context.error;
using com.intel.context.item;

namespace com.intel.context.listeners {
  public interface IContextListener {
    void onSuccess(Item item);

    void onError(ContextError error);
  }

  public interface InitCallback {
    void onSuccess();

    void onError(ContextError error);
  }
}

/*
 * Declares reading an item by context type and storing an item, with each operation reporting
 * completion through an InitCallback.
 */
using com.intel.context.item;
using com.intel.context.listeners;

namespace com.intel.context.stateManager {
  internal interface IStateManager {
    void getItem(ContextType type, InitCallback callback);

    void setItem(Item item, InitCallback callback);
  }
}

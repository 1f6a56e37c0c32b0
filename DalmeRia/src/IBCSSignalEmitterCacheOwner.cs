/*
 * Lets emitter code get a net view and clear or prune its receiver cache.
 */
namespace DalmeRia
{
    public interface IBCSSignalEmitterCacheOwner
    {
        ZNetView GetSignalEmitterNetView();
        void InvalidateReceiverCache();
        void RemoveCachedReceiver(IBCSSignalReceiver receiver);
    }
}

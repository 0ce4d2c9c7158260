using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.environment
{
    /// <summary>
    /// This interface is used to perform a garbage collection
    /// </summary>
    public interface IGarbageCollector : IFeature
    {
        /// <summary>
        /// Performs a garbage collection of the current process.
        /// </summary>
        void Collect();
   }
}

using System;
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.environment
{
    /// <summary>
    /// This interface is used to retrieve singleton Id's to avoid running
    /// multiple instances of an application on the same machine.
    /// </summary>
    public interface ISingleton : IFeature
    {
        /// <summary>
        /// The same name yields the same id, so the id can detect a second instance on the same
        /// machine.
        /// </summary>
        Guid GetSingletonId(string name);
   }
}

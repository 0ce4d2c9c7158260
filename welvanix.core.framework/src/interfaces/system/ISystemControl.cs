/*
 * Notifies a database change and terminates services, either one host service by host name and
 * process id, a component type on one host, or a component type alone.
 */
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.system
{
   public interface ISystemControl : IFeature
   {
      void NotifyDatabaseChanged();

      void TerminateHostService(string hostName, int pid);
      void TerminateHostComponentServices(string hostName, int componentType);
      void TerminateComponentServices(int componentType);
   }
}

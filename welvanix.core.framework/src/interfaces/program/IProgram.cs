/*
 * Tells whether the process is a service program and lets callers initiate shutdown.
 */
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.program
{
   public interface IProgram : IFeature
   {
      bool IsServiceProgram { get; }

      void InitiateShutdown();
   }
}

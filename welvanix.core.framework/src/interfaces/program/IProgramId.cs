/*
 * Exposes the program's identifier as a read-only string.
 */
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.program
{
   public interface IProgramId : IFeature
   {
      string Id { get; }
   }
}

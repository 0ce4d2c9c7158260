/*
 * Creates a thread chain from a parent thread, removes it, and returns the chain as an array of
 * thread ids.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.threads
{
   [SuppressTracing]
   public interface IThreadChain : IFeature
   {
      void CreateThreadChain(System.Threading.Thread parentThread);
      void RemoveThreadChain();
      int[] GetThreadIdChain();
   }
}

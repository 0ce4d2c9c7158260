namespace welvanix.core.framework.interfaces.services
{
   /// <summary>
   /// A feature of which several services may be registered side by side.
   /// </summary>
   public interface IMultiInstanceFeature : IFeature
   {
   }
}

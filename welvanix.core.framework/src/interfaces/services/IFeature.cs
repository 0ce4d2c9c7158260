namespace welvanix.core.framework.interfaces.services
{
   /// <summary>
   /// Marks an interface or service that the ServiceManager registers and injects.
   /// </summary>
   public interface IFeature
   {
   }
}

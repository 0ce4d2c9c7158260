namespace welvanix.core.framework.interfaces.plugins
{
   /// <summary>
   /// Plugin of the storage service.
   /// </summary>
   public interface IStoragePlugin : IPlugin
   {
   }
}

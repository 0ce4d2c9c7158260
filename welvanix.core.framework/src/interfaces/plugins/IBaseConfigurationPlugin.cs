namespace welvanix.core.framework.interfaces.plugins
{
   /// <summary>
   /// Plugin of the base configuration service.
   /// </summary>
   public interface IBaseConfigurationPlugin : IPlugin
   {
   }
}

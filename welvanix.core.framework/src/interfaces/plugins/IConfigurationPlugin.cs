namespace welvanix.core.framework.interfaces.plugins
{
   /// <summary>
   /// Plugin of the configuration tools.
   /// </summary>
   public interface IConfigurationPlugin : IPlugin
   {
   }
}

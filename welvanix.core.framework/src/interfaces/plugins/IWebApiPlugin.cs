namespace welvanix.core.framework.interfaces.plugins
{
   /// <summary>
   /// Plugin of the Web API.
   /// </summary>
   public interface IWebApiPlugin : IPlugin
   {
   }
}

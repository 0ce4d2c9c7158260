namespace welvanix.core.framework.interfaces.plugins
{
   /// <summary>
   /// Plugin kind of programs that load no plugins.
   /// </summary>
   public interface INoPlugin : IPlugin
   {
   }
}

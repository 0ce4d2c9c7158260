namespace welvanix.core.framework.interfaces.plugins
{
   /// <summary>
   /// Plugin of the task engine service.
   /// </summary>
   public interface ITaskEnginePlugin : IPlugin
   {
   }
}

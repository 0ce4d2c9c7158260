namespace welvanix.core.framework.interfaces.plugins
{
   /// <summary>
   /// Plugin of the controller service.
   /// </summary>
   public interface IControllerPlugin : IPlugin
   {
   }
}

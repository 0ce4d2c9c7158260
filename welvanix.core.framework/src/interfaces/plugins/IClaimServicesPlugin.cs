namespace welvanix.core.framework.interfaces.plugins
{
   /// <summary>
   /// Plugin of the claim services.
   /// </summary>
   public interface IClaimServicesPlugin : IPlugin
   {
   }
}

/*
 * Abstract base for storages that hand out blocks of ids per context. Subclasses supply context
 * handling and block allocation, and Load registers the instance as an RPC feature under a fixed
 * name.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.uniqueIds;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.uniqueIds;

namespace welvanix.core.framework.services.uniqueIds
{
   public abstract class UniqueIdBlockStorageService : Service, IUniqueIdBlockStorage
   {
      protected const long StartId = 1;
      [InjectedService( RunLevel.Load )] protected ICurrentTime currentTime;
      [InjectedService( RunLevel.Load )] protected IRpcFeatureRegistration rpcFeatureRegistration;
      public abstract bool ContextExists( object contextId );
      public abstract void CreateContext( object contextId );
      public abstract IdBlockData GetIdBlock( object contextId, int idCount );
      public abstract void DeleteContext( object contextId );

      protected override void Load()
      {
         base.Load();
         // The factory returns this same instance, and IsGlobalSingleton, which is true unless a
         // subclass overrides it, is passed along with the registration.
         rpcFeatureRegistration.RegisterRpcFeature( "welvanix.services.storage.uniqueIdBlock", () => this, true, IsGlobalSingleton );
      }

      protected virtual bool IsGlobalSingleton => true;
   }
}

/*
 * Makes features provided remotely over RPC available as local services once the Register run
 * level starts. RegisterExternalFeatureReference only queues one deferred action per service type.
 * Register then runs the actions in the order they were queued, and each one fetches a reference
 * through rpc and registers it with the ServiceManager.
 */
using System;
using System.Collections.Generic;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.services.communication.rpc
{
    public sealed class RpcExternalReferenceRegistrationService : Service, IRpcExternalReferenceRegistration
    {
        [InjectedService(RunLevel.Register)] private IRpc rpc;
        private readonly List<Action> registerActions = new List<Action>();
        private readonly HashSet<Type> registeredTypes = new HashSet<Type>();

        public IRpcExternalReferenceRegistration RegisterExternalFeatureReference<TService>(
            string featureName) where TService : IFeature
        {
            // Throws from Register onward because the queued actions have already run; with no
            // ServiceManager the lifted comparison is false and the call is accepted.
            if (ServiceManager?.CurrentRunLevel >= RunLevel.Register)
            {
                throw new InvalidOperationException("Registrations of external" +
                    " services must be done in run level Load or Instantiate");
            }

            // A repeated type is ignored, so the feature name from the first call wins.
            if (registeredTypes.Add(typeof(TService)))
            {
                registerActions.Add(() => ServiceManager.RegisterService<TService>(rpc.
                    GetFeatureReference<TService>(featureName), false));
            }

            return this;
        }

        protected override void Register()
        {
            base.Register();
            foreach (Action register in registerActions)
            {
                register();
            }
        }
    }
}

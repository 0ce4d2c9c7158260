/*
 * Collects RPC feature registrations made in early run levels and replays them against the IRpc
 * feature when this service reaches Register. GetPostRequisiteServiceTypes names IRpc only for
 * Register and returns null for other levels.
 */
using System;
using System.Collections.Generic;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.services.communication.rpc
{
    public sealed class RpcServiceRegistrationService : Service, IServicePostRequisites, IRpcFeatureRegistration
    {
        private readonly List<Action> registerActions = new List<Action>();

        public IRpcFeatureRegistration RegisterRpcFeature(string serviceName, Func<object> rpcServiceFactory, bool isLocalSingleton, bool isGlobalSingleton)
        {
            // Once Register is reached the Register replay has passed or is due, so a late
            // registration would never run. With no service manager the check passes.
            if (ServiceManager?.CurrentRunLevel >= RunLevel.Register)
                throw new InvalidOperationException(
                    $"Registrations of rpc services must be done in run level {RunLevel.Load} or {RunLevel.Instantiate}");

            // Deferred: the IRpc feature is fetched only when the action runs in Register, so it
            // need not be reachable when RegisterRpcFeature is called.
            registerActions.Add(()
                => ServiceManager
                    .GetFeature<IRpc>(true, false)
                    .RegisterFeatureInstance(serviceName, rpcServiceFactory, isLocalSingleton, isGlobalSingleton));
            ServiceManager?.LogDiagnostic("RpcServiceRegistration", $"Service {serviceName} registered!");

            // Returns itself so registrations can be chained.
            return this;
        }

        public System.Collections.Generic.IEnumerable<Type> GetPostRequisiteServiceTypes(RunLevel runLevel)
        {
            if (runLevel == RunLevel.Register)
                return new Type[]
                {
                    typeof(IRpc),
                };
            else
                return null;
        }

        protected override void Register()
        {
            base.Register();

            // Actions run in the order they were added; one that throws stops the rest.
            foreach (var registerAction in registerActions)
            {
                registerAction.Invoke();
            }
        }
    }
}

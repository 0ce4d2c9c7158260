/*
 * Keeps one RPC feature registration for each routing parameter set, named after ServiceName plus
 * the serialized parameters, and keeps these registrations in step with the sets the derived class
 * reports. Activate runs the first pass after base activation, and derived classes can call
 * ActivateRoutingParameterSets again whenever RoutingParameterSets changes. Each pass compares the
 * new sets with the ones applied last time, unregisters the sets that vanished, registers the sets
 * that appeared, and then records the new sets as current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.serialization;

namespace welvanix.core.framework.services.communication.rpc
{
    public abstract class ParameterRoutedFeatureService : Service
    {
        /// <summary>
        /// Serializes passes so that two callers cannot compare against the same current sets and
        /// register or unregister one name twice.
        /// </summary>
        private readonly object updateAccess = new object();
        /// <summary>
        /// Holds the sets applied by the last pass and is null until the first pass runs.
        /// </summary>
        private object[][] currentRoutingParameterSets;

        protected abstract string ServiceName { get; }
        protected abstract object[][] RoutingParameterSets { get; set; }
        [InjectedService(RunLevel.Load)] protected IObjectSerializer objectSerializer;
        [InjectedService(RunLevel.Load)] protected IRpc rpc;
        protected virtual bool IsGlobalSingleton { get; set; }

        protected override void Activate()
        {
            base.Activate();
            ActivateRoutingParameterSets();
        }

        protected void ActivateRoutingParameterSets()
        {
            lock (updateAccess)
            {
                List<object[]> removedRoutingParameterSets = new List<object[]>();
                List<object[]> addedRoutingParameterSets = new List<object[]>();
                object[][] newRoutingParameterSets = RoutingParameterSets;
                // A null or empty new list removes every current set, and when there are no
                // current sets every new set is added without any comparison.
                if (newRoutingParameterSets == null || newRoutingParameterSets.Length == 0)
                {
                    removedRoutingParameterSets.AddRange(currentRoutingParameterSets ?? Array.Empty<object[]>());
                }
                else if(currentRoutingParameterSets == null || currentRoutingParameterSets.Length == 0)
                {
                    addedRoutingParameterSets.AddRange(newRoutingParameterSets);
                }
                else
                {
                    // to avoid problems with null values and two identical references are not equal
                    foreach (object[] newRoutingParameterSet in newRoutingParameterSets)
                    {
                        string newRoutingParameterSetJson = objectSerializer.
                            Serialize(newRoutingParameterSet, false);
                        // A set counts as present when its serialized text equals that of some
                        // current set, so sets holding equal values in distinct objects still
                        // match; every current set is serialized again for each new set.
                        if (!currentRoutingParameterSets.Any(crps => newRoutingParameterSetJson.
                            Equals(objectSerializer.Serialize(crps, false))))
                        {
                            addedRoutingParameterSets.Add(newRoutingParameterSet);
                        }
                    }
                    foreach (object[] currentRoutingParameterSet in currentRoutingParameterSets)
                    {
                        string currentRoutingParameterSetJson = objectSerializer.
                            Serialize(currentRoutingParameterSet, false);
                        if (!newRoutingParameterSets.Any(nrps => currentRoutingParameterSetJson.
                            Equals(objectSerializer.Serialize(nrps, false))))
                        {
                            removedRoutingParameterSets.Add(currentRoutingParameterSet);
                        }
                    }
                }
                foreach (object[] removedRoutingParameterSet in removedRoutingParameterSets)
                {
                    // An empty set yields no name and is skipped, both here and when adding.
                    if (removedRoutingParameterSet.Length > 0)
                    {
                        // For a service name "Orders" and a set whose two parameters serialize to
                        // a and b, the name becomes "Orders.a.b".
                        string routingParameterSetSuffix = "." + string.Join(".", removedRoutingParameterSet.
                            Select(rp => objectSerializer.Serialize(rp, false)));
                        string serviceName = ServiceName + routingParameterSetSuffix;
                        rpc.UnregisterFeatureInstance(serviceName);
                    }
                }
                foreach (object[] addedRoutingParameterSet in addedRoutingParameterSets)
                {
                    if (addedRoutingParameterSet.Length > 0)
                    {
                        string routingParameterSetSuffix = "." + string.Join(".", addedRoutingParameterSet.
                            Select(rp => objectSerializer.Serialize(rp, false)));
                        string serviceName = ServiceName + routingParameterSetSuffix;
                        // The factory returns this instance, so every routed name resolves to the
                        // same service object.
                        rpc.RegisterFeatureInstance(serviceName, () => this, true,
                            IsGlobalSingleton);
                    }
                }
                // The new sets are stored only after all registry calls succeed, so an exception
                // above leaves the previous sets as the baseline for the next pass.
                currentRoutingParameterSets = newRoutingParameterSets;
            }
        }
    }
}

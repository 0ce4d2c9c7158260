using System;
using System.Reflection;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;

namespace welvanix.core.framework.attributes
{
  /// <summary>
  /// A mark attribute that indicates a feature method exists for use mainly with Rpc calls.
  /// </summary>
  public sealed class RemoteFeatureAttribute : Attribute
  {
    /// <summary>
    /// The unique name of the feature. A service providing the feature must register it with the exact same name.
    /// </summary>
    private readonly string featureName;

    /// <summary>
    /// True, when every local service has the same instance of the feature. False when every service has its own custom feature instance.
    /// </summary>
    private readonly bool isLocalSingleton;

    /// <summary>
    /// Indicates, that the implementing feature class has only one instance on the whole network that is the same for all consumers.
    /// </summary>
    private readonly bool isGlobalSingleton;

    /// <summary>
    /// A new instance of the Remote Feature attribute.
    /// </summary>
    /// <param name="featureName"></param>
    public RemoteFeatureAttribute(string featureName, bool isLocalSingleton, bool isGlobalSingleton)
    {
      // The feature name must equal the name the providing service registers, or lookups find
      // nothing.
      this.featureName = featureName;
      this.isLocalSingleton = isLocalSingleton;
      this.isGlobalSingleton = isGlobalSingleton;
    }

    /// <summary>
    /// For each Remote Feature, a proxy instance must be made available on remote services.
    /// </summary>
    /// <param name="serviceManager"></param>
    /// <param name="featureType"></param>
    public void InjectFeature(ServiceManager serviceManager, Type featureType)
    {
      // The private generic method is found by its name as a string, so renaming injectFeature
      // breaks this call at runtime. MakeGenericMethod fails when featureType does not implement
      // IFeature.
      GetType().GetMethod("injectFeature", BindingFlags.Instance | BindingFlags.NonPublic).MakeGenericMethod(featureType).Invoke(this, new object[] {serviceManager});
    }

    /// <summary>
    /// Injects a feature instance for a certain generic type.
    /// </summary>
    /// <typeparam name="TFeature"></typeparam>
    /// <param name="serviceManager"></param>
    private void injectFeature<TFeature>(ServiceManager serviceManager) where TFeature : IFeature
    {
      // Unlike PopulateFeature there is no null check here, so a missing Rpc feature ends in an
      // exception.
      TFeature featureReference = serviceManager.GetFeature<IRpc>(true, false).GetFeatureReference<TFeature>(featureName);
      // The proxy is registered as a service so it can be injected like a local feature.
      serviceManager.RegisterService(featureReference, false);
    }

    /// <summary>
    /// For each Remote Feature in Service, the first local instance of the Remote Feature is registered with the Rpc instance.
    /// </summary>
    /// <param name="serviceManager"></param>
    /// <param name="service"></param>
    public void PopulateFeature(ServiceManager serviceManager, Service service)
    {
      // The null-conditional call skips registration when no Rpc feature is available. The factory
      // always returns the same service instance.
      serviceManager.GetFeature<IRpc>(true, false)?.RegisterFeatureInstance(featureName, () => service, isLocalSingleton, isGlobalSingleton);
    }
  }
}

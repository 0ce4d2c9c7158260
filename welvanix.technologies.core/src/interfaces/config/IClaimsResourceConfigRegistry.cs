/*
 * Extends the claim resource feature with a way to register ITechnologyResourceConfig instances,
 * so one feature both takes registrations and answers the claim-scoped resource calls.
 */
namespace welvanix.technologies.core.interfaces.config
{
    using welvanix.core.framework.attributes;
    using welvanix.core.framework.interfaces.services;
    using welvanix.technologies.core.data.scanner;

    public interface IClaimsResourceConfigRegistry : IClaimsResourceConfig, IFeature
    {
        public void RegisterTechnologyClaimsResourceConfig(ITechnologyResourceConfig technologyResourceConfig);
    }
}

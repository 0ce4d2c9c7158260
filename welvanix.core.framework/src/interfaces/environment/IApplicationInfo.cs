/*
 * Company, product and application names and an application id. The names change only through
 * their setter methods, and the id has no setter.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.environment
{
    [SuppressTracing]
    public interface IApplicationInfo : IFeature
    {
        string CompanyName { get; }
        string ProductName { get; }
        string ApplicationId { get; }
        string ApplicationName { get; }

        void SetCompanyName(string companyName);
        void SetProductName(string productName);
        void SetApplicationName(string applicationName);
    }
}

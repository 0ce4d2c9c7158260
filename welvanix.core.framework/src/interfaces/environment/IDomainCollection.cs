/*
 * Returns directory domains as System.DirectoryServices.ActiveDirectory Domain objects.
 */
using System.DirectoryServices.ActiveDirectory;
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.environment
{
    public interface IDomainCollection : IFeature
    {
        Domain[] GetDomains();
    }
}

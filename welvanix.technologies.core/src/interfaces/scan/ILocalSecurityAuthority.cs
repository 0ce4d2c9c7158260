/*
 * Reads local security data from a server. ConnectServer returns an IDisposable connection that
 * the group, user and privilege calls take, so it must be opened first. Groups and users come back
 * through a caller-supplied converter as any type T, and privileges come back as a string-keyed
 * map of account references.
 */
namespace welvanix.technologies.core.interfaces.scan
{
    using System;
    using System.Collections.Generic;
    using welvanix.core.framework.data.security;
    using welvanix.core.framework.interfaces.services;
    using welvanix.technologies.core.data.scanner;
    using welvanix.technologies.core.delegates;

    public interface ILocalSecurityAuthority : IFeature
    {
        public bool IsDomainController(string serverName);

        public IDisposable ConnectServer(string serverName);

        public T[] GetLocalGroups<T>(IDisposable serverConnection, LocalGroupConverter<T> resultConverter);

        public T[] GetLocalUsers<T>(IDisposable serverConnection, LocalUserConverter<T> resultConverter);

        public Dictionary<string, AccountReferenceData[]> GetLocalSecurityPrivileges(IDisposable serverConnection, AccountReferenceData[] systemAccountReferences);
    }
}

/*
 * Base for services that wrap a Graph connection: it accepts any disposable, requires it to be an
 * IMicrosoftGraph, reads the tenant name once at construction, and disposes the connection when
 * disposed itself.
 */
using System;
using welvanix.technologies.m365.interfaces;

namespace welvanix.technologies.m365.services;

public abstract class HasGraphService : IDisposable
{
    public readonly IMicrosoftGraph GraphService;
    
    protected readonly string TenantName;
    
    protected HasGraphService(IDisposable graphService)
    {
        // Any argument that doesn't implement IMicrosoftGraph stops construction with an exception
        // naming its actual type.
        GraphService = graphService is IMicrosoftGraph microsoftGraphService ?
            microsoftGraphService :
            throw new Exception($"resourceConnection object of type '{graphService.GetType()}' " +
                $"can not be cast into '{nameof(IMicrosoftGraph)}'");

        TenantName = GraphService.GetTenantName();
    }

    public void Dispose()
    {
        GraphService.Dispose();
    }
}

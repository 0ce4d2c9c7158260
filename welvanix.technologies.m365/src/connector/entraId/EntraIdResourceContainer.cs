/*
 * Bundles, for one object kind, the Microsoft Graph delegates that list all native objects, fetch
 * or update one by a string key, and copy a native object into ResourceData, along with its native
 * type, container id, permission type and object type; every value is fixed at construction.
 */
using System;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.m365.interfaces;
using welvanix.technologies.m365.services.entraId;

namespace welvanix.technologies.m365.connector.entraId;

/// <summary>
/// Describes one Entra ID object kind: how to list, fetch, update and fill it.
/// FillContainerResource is optional and defaults to a no-op, so callers can invoke it without a
/// null check.
/// </summary>
public sealed class EntraIdResourceContainer(Type nativeObjectType, string containerName, string permissionType, Func<IMicrosoftGraph, object[]> getNativeObjects, Func<IMicrosoftGraph, string, object> getNativeObject, Action<IMicrosoftGraph, string, object> updateNativeObject, Action<EntraIdResourceService, ResourceData, object> fillResource, int FolderObjectType, Action<EntraIdResourceService, ResourceData, object> fillRootContainerResource = null)
{
    public Type               NativeObjectType                         { get; } = nativeObjectType;
    /// <summary>
    /// Exposed as Id but set from the containerName constructor argument.
    /// </summary>
    public string             Id                                       { get; } = containerName;
    public string             PermissionType                           { get; } = permissionType;
    public Func<IMicrosoftGraph, object[]>                    GetNativeObjects              { get; } = getNativeObjects;
    public Func<IMicrosoftGraph, string, object>              GetNativeObject               { get; } = getNativeObject;
    public Action<IMicrosoftGraph, string, object>            UpdateNativeObject            { get; } = updateNativeObject;
    /// <summary>
    /// FillResource has no default, so a null fillResource argument stays null here, unlike
    /// FillContainerResource.
    /// </summary>
    public Action<EntraIdResourceService, ResourceData, object> FillResource                  { get; } = fillResource;
    /// <summary>
    /// Set from the FolderObjectType constructor argument.
    /// </summary>
    public int                ObjectType                               { get; } = FolderObjectType;
    public Action<EntraIdResourceService, ResourceData, object> FillContainerResource         { get; } = fillRootContainerResource ?? ((_,_,_) => {});
}

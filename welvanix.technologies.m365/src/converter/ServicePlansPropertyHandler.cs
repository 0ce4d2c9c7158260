/*
 * Builds read-only, multi-value references of the form tenant URI + "/Service-Plans/" + each
 * service plan id, with duplicates removed. Non-list input gives null.
 */
using System.Collections.Generic;
using System.Linq;

using Microsoft.Graph.Models;

namespace welvanix.technologies.m365.converter;

public sealed class ServicePlansPropertyHandler : EntityPropertyHandler
{
    public string TenantUri { get; }

    public ServicePlansPropertyHandler(string tenantUri)
    {
        Name = "servicePlans";
        DisplayName = "Service Plans";
        IsReadOnly = true;

        TenantUri = tenantUri;
        IsSingleValue = false;
        DataType = 22; // Tenant-URI + entity reference
        // The lambda uses the captured tenantUri argument, not the TenantUri property.
        ConvertToPropertyDataValues = value => value is not List<ServicePlanInfo> servicePlans ? null
            : servicePlans.Select(info => tenantUri + "/Service-Plans/" + $"{info.ServicePlanId}").Distinct()
                .ToArray();
    }
}

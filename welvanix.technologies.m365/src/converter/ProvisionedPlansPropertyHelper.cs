/*
 * Turns provisioned plans into read-only, multi-value references built as tenant URI +
 * "/Service-Plans/" + the plan id looked up from each plan's service name.
 */
using System.Collections.Generic;
using System.Linq;

using Microsoft.Graph.Models;

using welvanix.technologies.m365.resources;

namespace welvanix.technologies.m365.converter;

public sealed class ProvisionedPlansPropertyHelper: UriEntityPropertyHandler
{
    public ProvisionedPlansPropertyHelper(string tenantUri) : base(tenantUri)
    {
        Name = "provisionedPlans";
        DisplayName = "Provisioned Plans";
        IsReadOnly = true;
        IsSingleValue = false;
        DataType = 22; // Tenant-URI + entity reference

        // Distinct runs on the finished strings, so plans that map to the same id yield one entry.
        ConvertToPropertyDataValues = value => value is not List<ProvisionedPlan> provisionedPlans ? null
            : provisionedPlans.Select(plan =>
              TenantUri + "/Service-Plans/" + SkuServicePlanInfos.GetServicePlanId(plan.Service)).Distinct().ToArray();
    }
}

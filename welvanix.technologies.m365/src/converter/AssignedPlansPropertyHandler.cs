/*
 * Turns assigned plans into tenant URIs under "/Service-Plans/", leaving out plans whose
 * CapabilityStatus is "Deleted". Each plan's ServicePlanId is used when present; otherwise the id
 * is looked up from the plan's Service name. Duplicate URIs are removed, and a value that is not a
 * plan list gives null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Graph.Models;

namespace welvanix.technologies.m365.converter
{
    /// <summary>
    /// Lists the service plans a user holds, as tenant URIs under "/Service-Plans/".
    /// </summary>
    public sealed class AssignedPlansPropertyHandler : UriEntityPropertyHandler
    {
        public AssignedPlansPropertyHandler(String tenantUri):base(tenantUri)
        {
            Name = "assignedPlans";
            DisplayName = "Assigned Plans";
            
            IsReadOnly = true;
            // The property is multi-valued, with one URI per distinct service plan id: for
            // example, two plans with the same id give one URI.
            IsSingleValue = false;
            DataType = 22; // Tenant-URI + entity reference

            // See https://learn.microsoft.com/en-us/entra/identity/users/licensing-service-plan-reference - Lookups
            ConvertToPropertyDataValues = value => (value as List<AssignedPlan>)?.Where(plan => !plan.CapabilityStatus.Equals("Deleted"))
                                                                                .Select(plan => (plan.ServicePlanId?.ToString() ?? resources.SkuServicePlanInfos.GetServicePlanId(plan.Service)))
                                                                                .Select(servicePlanId => TenantUri + "/Service-Plans/" + servicePlanId)
                                                                                .Distinct()
                                                                                .ToArray();
        }
    }
}

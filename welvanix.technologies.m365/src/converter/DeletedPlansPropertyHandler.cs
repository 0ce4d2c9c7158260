/*
 * Lists the plans in a user's AssignedPlans whose capability status is "Deleted", as display
 * names, read-only and without duplicates.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Graph.Models;
using welvanix.technologies.m365.resources;

namespace welvanix.technologies.m365.converter
{
    public sealed class DeletedPlansPropertyHandler : EntityPropertyHandler
    {
        public DeletedPlansPropertyHandler()
        {
            // Name and EntityPropertyName differ here, so reflection reads AssignedPlans whatever
            // Name is set to.
            EntityPropertyName = "AssignedPlans";
            IsReadOnly = true;
            IsSingleValue = false;
            
            DataType = 3; // string
            // The status match is an exact, case-sensitive string comparison. A plan with a
            // ServicePlanId is named through SkuServicePlanInfos from the id's string form; one
            // without falls back to its Service text. Distinct runs after this mapping, so two
            // deleted plans that map to the same name appear once.
            ConvertToPropertyDataValues = value => (value as List<AssignedPlan>)?.Where(plan => plan.CapabilityStatus.Equals("Deleted"))
                                                                                .Select(plan =>  plan.ServicePlanId == null
                                                                                                 ? plan.Service // e.g. 'MemberMicrosoft.DOS', not a service plan
                                                                                                 : SkuServicePlanInfos.GetServicePlanDisplayName(plan.ServicePlanId.Value.ToString()))
                                                                                .Distinct()
                                                                                .ToArray();
        }
    }
}

/*
 * Lists the groups through which a user inherits licenses, taken from LicenseAssignmentStates,
 * read-only.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Graph.Models;

namespace welvanix.technologies.m365.converter
{
    public sealed class InheritedLicenseGroupsPropertyHandler : UriEntityPropertyHandler
    {
        public InheritedLicenseGroupsPropertyHandler(string tenantUri) : base(tenantUri)
        {
            Name = "inheritedLicenseGroups";
            DisplayName = "Inherited License Groups";
            EntityPropertyName = "LicenseAssignmentStates";
            IsReadOnly = true;
            IsSingleValue = false;

            DataType = 110; // tenant URI groups/<uuid>
            // States with a null AssignedByGroup are dropped, and Distinct leaves one entry per
            // group even when it grants several SKUs. The raw AssignedByGroup strings are returned
            // as they are.
            ConvertToPropertyDataValues = value => (value as List<LicenseAssignmentState>)?.Where(state => state.AssignedByGroup != null)
                                                                                           .Select(state => state.AssignedByGroup).Distinct().ToArray();
        }
    }
}

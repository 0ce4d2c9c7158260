/*
 * Lists the licenses a user inherits through groups as tenant URI references, reading
 * LicenseAssignmentStates and mapping SKU ids through a table built once from the subscribed SKUs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Graph.Models;


namespace welvanix.technologies.m365.converter
{
    public sealed class InheritedLicensesPropertyHandler : UriEntityPropertyHandler
    {
        private readonly Dictionary<Guid, string> skuIdEntityId;

        public InheritedLicensesPropertyHandler(String tenantUri, SubscribedSku[] subscribedSkus) : base(tenantUri)
        {
            Name = "inheritedLicenses";
            DisplayName = "Inherited Licenses";
            EntityPropertyName = "LicenseAssignmentStates";

            IsReadOnly = true;
            IsSingleValue = false;

            // SKUs without a SkuId are skipped, a null array gives an empty table, and a repeated
            // SkuId makes ToDictionary throw.
            skuIdEntityId = subscribedSkus?.Where(sku => sku.SkuId.HasValue)?.ToDictionary(sku => sku.SkuId.Value, sku => sku.Id) ?? new Dictionary<Guid, string>();
            DataType = 22; // Tenant-URI + entity reference
            // Only states with a group and a known SkuId are kept. There is no Distinct, so one
            // SKU granted by two groups gives two equal URIs such as "T/Licenses/e1".
            ConvertToPropertyDataValues = value => (value as List<LicenseAssignmentState>)?.Where(state => state.AssignedByGroup != null)
                                                                                           .Where(state => state.SkuId.HasValue && skuIdEntityId.ContainsKey(state.SkuId.Value))
                                                                                           .Select(state => TenantUri + "/Licenses/" + skuIdEntityId[state.SkuId.Value]).ToArray();
        }
    }
}

/*
 * Turns a user's assigned licenses into tenant URI references, using a SKU-id to entity-id table
 * built once from the subscribed SKUs passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Graph.Models;

namespace welvanix.technologies.m365.converter
{
    public sealed class AssignedLicensesPropertyHandler : UriEntityPropertyHandler
    {
        private readonly Dictionary<Guid, string> skuIdEntityId;

        public AssignedLicensesPropertyHandler(String tenantUri, SubscribedSku[] subscribedSkus) :base(tenantUri)
        {
            Name = "assignedLicenses";
            DisplayName = "Assigned Licenses";
            
            IsReadOnly = true;
            IsSingleValue = false;
            // SKUs without a SkuId are skipped and a null array gives an empty table; a repeated
            // SkuId makes ToDictionary throw.
            skuIdEntityId = subscribedSkus?.Where(sku => sku.SkuId.HasValue)?.ToDictionary(sku => sku.SkuId.Value, sku => sku.Id) ?? new Dictionary<Guid, string>();
            DataType = 22; // Tenant-URI + entity reference
            // Licenses with no SkuId, or a SkuId missing from the table, are dropped, so tenant
            // URI "T" and SKU entity id "e1" give "T/Licenses/e1".
            ConvertToPropertyDataValues = value => (value as List<AssignedLicense>)?.Where(license => license.SkuId.HasValue && skuIdEntityId.ContainsKey(license.SkuId.Value))
                                                                                    .Select(license => tenantUri + "/Licenses/" + skuIdEntityId[license.SkuId.Value]).ToArray();
        }
    }
}

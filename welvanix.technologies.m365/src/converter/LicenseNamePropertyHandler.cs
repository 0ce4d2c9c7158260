/*
 * Shows a license's SKU part number as its display name, as a read-only single string value.
 */
using Microsoft.Graph.Models;
using welvanix.technologies.m365.extensions;

namespace welvanix.technologies.m365.converter
{
    /// <summary>
    /// Turns a SkuPartNumber into a display name using the resource lookup.
    /// </summary>
    public sealed class LicenseNamePropertyHandler : EntityPropertyHandler
    {
        public LicenseNamePropertyHandler()
        {
            IsSingleValue = true;
            DataType = 3;
            IsReadOnly = true;
            EntityPropertyName = "SkuPartNumber";
            // Unknown part numbers come back unchanged, since the lookup falls back to its input.
            ConvertToPropertyDataValues = value =>  resources.SkuServicePlanInfos.GetSkuDisplayName(value as string)
                                                                     .GetArray();
        }
    }
}

/*
 * Turns a user's assigned licenses into a single property value. It resolves each SKU id to a
 * display name, drops unknown ones, sorts the names and joins them with semicolons.
 */
using System.Collections.Generic;
using System.Linq;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.m365.extensions;
using welvanix.technologies.m365.resources;
using Microsoft.Graph.Models;

namespace welvanix.technologies.m365.converter;

/// <summary>
///     Converter for Microsoft Entra License Collections.
///     Converts license GUIDs to their names. 
/// </summary>
public sealed class AssignedLicenseNamesPropertyHandler : EntityPropertyHandler
{
    public AssignedLicenseNamesPropertyHandler() //Custom constructor contains values from registrytweaks.json
    {
        IsReadOnly                  = true;
        // Single-valued because all license names are packed into one joined string rather than
        // returned as separate values.
        IsSingleValue               = true;
        // Names the User member the assigned license list is read from.
        EntityPropertyName          = nameof(User.AssignedLicenses);
        DataType                    = 3; // string
        ConvertToPropertyDataValues = value =>
                                      {
                                          if (value is not List<AssignedLicense> licenses) return null;
                                          var licenseNames = licenses.Select(license =>
                                                                             {
                                                                                 // Licenses without a SkuId are dropped here. SKUs
                                                                                 // whose display name lookup returns null or empty
                                                                                 // are removed by the following Where.
                                                                                 if (!license.SkuId.HasValue) return null;
                                                                                 return SkuServicePlanInfos
                                                                                     .GetSkuDisplayName(license.SkuId.Value.ToString());
                                                                             }).Where(license => !string.IsNullOrEmpty(license))
                                                                  .OrderBy(license => license).ToArray();
                                          
                                          // example serialization: license1;license2;license3
                                          var entryString = string.Join(";", licenseNames);
                                          
                                          // Wraps the joined string in a one-element array. With
                                          // no licenses the array holds a single empty string, not
                                          // zero entries.
                                          return entryString.GetArray();
                                      };
    }
}

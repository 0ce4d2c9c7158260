/*
 * Configures a read-only, multi-valued string property that maps a list of app roles to their
 * Value strings, keeping list order. Any other input gives null.
 */
using System.Collections.Generic;
using System.Linq;
using welvanix.technologies.core.data.scanner;
using Microsoft.Graph.Models;

namespace welvanix.technologies.m365.converter;

/// <summary>
///     Converter for Microsoft Entra Application AppRole Collections.
/// </summary>
public sealed class AppRolesPropertyHandler : EntityPropertyHandler
{
    public AppRolesPropertyHandler() //Custom constructor contains values from registrytweaks.json
    {
        IsReadOnly                  = true;
        IsSingleValue               = false;
        DataType                    = 3; // string
        ConvertToPropertyDataValues = value =>
                                      {
                                          if (value is not List<AppRole> appRoles) return null;
                                          
                                          // A role whose Value is null still contributes a null
                                          // entry; nothing is filtered here.
                                          return appRoles.Select(appRole => appRole.Value).ToArray();
                                      };
    }
}

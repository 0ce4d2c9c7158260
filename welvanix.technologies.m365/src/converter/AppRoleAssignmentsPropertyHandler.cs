/*
 * Builds a read-only, multi-valued string property from an application's app role assignments.
 * Assignments are grouped by resource id, and each group becomes one entry: the resource display
 * name, a colon, and the comma-separated role values. Each role value is resolved in two steps.
 * First the resource is found among the service principals given to the constructor. Then the
 * assignment's role id is matched against that principal's app roles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.m365.extensions;
using Microsoft.Graph.Models;

namespace welvanix.technologies.m365.converter;

/// <summary>
///     Converter for Microsoft Entra Application AppRoleAssignment Collections.
///     Groups the AppRoleAssignments by ResourcId (mostly only one) and displays the role names.
/// </summary>
public sealed class AppRoleAssignmentsPropertyHandler : EntityPropertyHandler
{
    public ServicePrincipal[] ServicePrincipals { get; }

    public AppRoleAssignmentsPropertyHandler(ServicePrincipal[] servicePrincipals) //Custom constructor contains values from registrytweaks.json
    {
        // Stored so that every later conversion can resolve role ids to role values through these
        // principals.
        ServicePrincipals           = servicePrincipals;
        Name                        = "appRoleAssignments";
        DisplayName                 = "AppRole Assignments";
        IsReadOnly                  = true;
        IsSingleValue               = false;
        DataType                    = 3; // string
        ConvertToPropertyDataValues = value =>
                                      {
                                          if (value is not List<AppRoleAssignment> assignments) return null;
                                          
                                          var collectedValues = new List<string>();
                                          
                                          //One Application can have multiple assignments, so we need to group them by ResourceId
                                          foreach (var assignmentGrouping in assignments.GroupBy(assignment => assignment.ResourceId))
                                          {
                                              // GroupBy never produces an empty group, so First is
                                              // safe here. The display name comes from the group's
                                              // first assignment, and assignments with a null
                                              // ResourceId fall into one shared group.
                                              var applicationName = assignmentGrouping.First().ResourceDisplayName;
                                              var groupingRoles = new List<string>();
                                              
                                              foreach (var assignment in assignmentGrouping)
                                              {
                                                  // The Guid ResourceId is compared to the string Id
                                                  // ignoring case.
                                                  var sp = ServicePrincipals.FirstOrDefault(
                                                                                            sp => sp.Id.Equals(assignment.ResourceId?.ToString(),
                                                                                                               StringComparison.OrdinalIgnoreCase));
                                                  // If no principal or role matches, the assignment is
                                                  // silently skipped, so a group can end up as "Name:
                                                  // " with no roles listed.
                                                  var appRole = sp?.AppRoles.FirstOrDefault(role => role.Id == assignment.AppRoleId)?.Value;
                                                  if (appRole != null) groupingRoles.Add(appRole);
                                              }
                                              var roleNames = string.Join(", ", groupingRoles);
                                              // Example: two assignments to a resource named Graph
                                              // with role values A.Read and B.Write produce
                                              // "Graph: A.Read, B.Write".
                                              collectedValues.Add($"{applicationName}: {roleNames}");
                                          }
                                          
                                          return collectedValues.ToArray();
                                      };
    }
}

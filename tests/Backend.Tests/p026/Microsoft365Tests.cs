/*
 * Runs the Entra ID and Teams scan plugins over in-memory Microsoft 365 test data, and checks the
 * users, groups, roles, teams and channels that a walk returns. It also checks two small helpers
 * used by the Entra ID services. start builds a ServiceManager whose Microsoft 365 service is
 * InMemoryMicrosoft365Service, fed from a JSON fixture. The two plugin classes are found by name
 * and created through reflection, and then ConnectorScan.Start runs the collected services.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Backend.Tests.p023;
using Microsoft.Graph.Models;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.services;
using welvanix.technologies.m365.comparer;
using welvanix.technologies.m365.plugins.entraId;
using welvanix.technologies.m365.services.entraId;
using welvanix.technologies.m365.services.inMemory;
using Xunit;

namespace Backend.Tests.p026
{
    public class Microsoft365Tests
    {
        /// <summary>
        /// Entry point of every walk. Resource URIs are built as Tenant plus '/' and a path, and
        /// the tests match them by prefix.
        /// </summary>
        private const string Tenant = "contoso.onmicrosoft.com";

        /// <summary>
        /// The scan plugins of Entra ID and Teams, with the in-memory Microsoft 365 service in place
        /// of the Graph one, as the testMicrosoft365Data switch puts it.
        /// </summary>
        private static ServiceManager start()
        {
            var services = new List<IFeature> { new TechnologyConnectorRegistryService(), new InMemoryMicrosoft365Service(InMemoryGraphData.FromText(ConnectorScan.TestData("testMicrosoft365Data.json"))) };
            // The plugin types are looked up by full name in the assembly that holds
            // EntraIdStoragePlugin; passing true lets CreateInstance use a non-public
            // parameterless constructor. GetType returns null for a misspelled name, and
            // CreateInstance then throws.
            foreach (var plugin in new[] { "entraId.EntraIdScanTaskEnginePlugin", "teams.TeamsScanTaskEnginePlugin" })
                ((ITaskEnginePlugin)Activator.CreateInstance(typeof(EntraIdStoragePlugin).Assembly.GetType("welvanix.technologies.m365.plugins." + plugin), true)).GetPluginServices(services);
            return ConnectorScan.Start(services);
        }

        [Fact]
        public void EntraIdScanOfInMemoryDataGivesUsersAndGroupsWithMembers()
        {
            var resources = ConnectorScan.Walk(start(), 4, Tenant);

            // Users are told apart from guest users by the Users/ or Guest-Users/ path segment;
            // the fixture has exactly one of each.
            var users = resources.Where(r => r.Uri.StartsWith(Tenant + "/Users/")).ToArray();
            Assert.Equal("Adele Vance", Assert.Single(users).Name);
            Assert.Equal("Guest Gary", resources.Single(r => r.Uri.StartsWith(Tenant + "/Guest-Users/")).Name);
            var group = resources.Single(r => r.Uri.StartsWith(Tenant + "/Groups/"));
            Assert.Equal("Sales", group.Name);
            Assert.Equal(ObjectTypes.DirectoryGroup, group.ObjectType);
            // The group's members property holds the member's id, which is the last URI segment of
            // the user: for .../Users/abc the expected value is abc.
            Assert.Equal(users[0].Uri.Substring(users[0].Uri.LastIndexOf('/') + 1), group.Properties.Single(p => p.Name == "members").Values.Single());
            // The object ACLs come from the directory roles whose permissions reach the object type.
            Assert.Equal("44444444-0000-0000-0000-000000000001", users[0].Acl.Aces.Single().AccountReference.Id);
            // Property values are strings, so the privileged flag of the Global Administrator role
            // is compared with "True".
            Assert.Equal("True", resources.Single(r => r.Name == "Global Administrator").Properties.Single(p => p.Name == "isPrivilegedRole").Values.Single());

            // A user id that is not in the data still gives one resource, which carries errors
            // instead of the walk throwing.
            var unknown = ConnectorScan.Walk(start(), 4, Tenant + "/Users/no-such-user").Single();
            Assert.NotEmpty(unknown.Errors);
        }

        [Fact]
        public void DivisionAndCostCenterAreSetInTheEmployeeOrgData()
        {
            // A new User starts with no EmployeeOrgData, so SetProperty has to create it before
            // Division can be read back. The second call then sets CostCenter on it.
            var user = new User();
            EntraIdResourceService.Division.SetProperty(user, new[] { "Retail" });
            Assert.Equal("Retail", user.EmployeeOrgData.Division);
            EntraIdResourceService.CostCenter.SetProperty(user, new[] { "4711" });
            Assert.Equal("4711", user.EmployeeOrgData.CostCenter);
        }

        [Fact]
        public void AServicePlanOfTwoSkusIsListedOnce()
        {
            // A local function that returns a new ServicePlanInfo on each call, so the two items
            // are separate objects with equal fields. ServicePlanComparer has to treat them as
            // equal for Distinct to leave only one.
            ServicePlanInfo plan() => new ServicePlanInfo { ServicePlanId = Guid.Parse("11111111-2222-3333-4444-555555555555"), ServicePlanName = "EXCHANGE_S_STANDARD", AppliesTo = "User", ProvisioningStatus = "Success" };
            Assert.Single(new[] { plan(), plan() }.Distinct(new ServicePlanComparer()));
        }

        [Fact]
        public void TeamsScanOfInMemoryDataGivesTeamsAndChannelsAndAnUnknownTeamIsAnError()
        {
            var serviceManager = start();
            var resources = ConnectorScan.Walk(serviceManager, 5, Tenant);

            // Names are sorted ordinally, so uppercase 'Sales Team' sorts before the lowercase
            // tenant name. Channel names carry the team id and the thread id as a path.
            Assert.Equal(new[] { "Sales Team", Tenant, Tenant + "/33333333-0000-0000-0000-000000000001/19:deals@thread.tacv2", Tenant + "/33333333-0000-0000-0000-000000000001/19:general@thread.tacv2" }, resources.Select(r => r.Name).OrderBy(n => n, StringComparer.Ordinal));
            // resources[0] is the first resource in walk order, not the first in the sorted list
            // above.
            Assert.Equal(1073741825, resources[0].ObjectType);

            // An unknown team path, walked on the same service manager, yields a single resource
            // with errors.
            var unknown = ConnectorScan.Walk(serviceManager, 5, Tenant + "/no-such-team").Single();
            Assert.NotEmpty(unknown.Errors);
        }
    }
}

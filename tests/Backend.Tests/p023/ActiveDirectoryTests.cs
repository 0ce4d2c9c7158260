/*
 * Tests the Active Directory connector against two directories: an in-memory one loaded from a
 * JSON test data file, and a real OpenLDAP slapd server started on a free loopback port. The
 * helper start builds a service manager from the plugin's own services, and can swap in a
 * different IActiveDirectory. The helper modification takes the modification connector registered
 * for technology 1 from that manager. Scans go through ConnectorScan.Walk, and changes go through
 * the connector. Each change is then checked by reading the same directory service back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using welvanix.core.framework.data.security;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services.serialization;
using welvanix.technologies.activeDirectory.connector;
using welvanix.technologies.activeDirectory.constants;
using welvanix.technologies.activeDirectory.plugins;
using welvanix.technologies.activeDirectory.services;
using welvanix.technologies.core.data.modification;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.interfaces.connector;
using Xunit;

namespace Backend.Tests.p023
{
    public class ActiveDirectoryTests
    {
        /// <summary>
        /// Distinguished name of the Staff OU under the test.local root. Each user and group DN is
        /// built by putting "CN=name," in front of it.
        /// </summary>
        private const string Staff = "OU=Staff,DC=test,DC=local";

        /// <summary>
        /// With no argument, the plugin's services are used unchanged, as the slapd test does.
        /// Otherwise every IActiveDirectory in the list is filtered out and the given one is
        /// appended, so the list ends up with just that one directory service.
        /// </summary>
        private static welvanix.core.framework.services.ServiceManager start(IActiveDirectory activeDirectory = null)
        {
            var services = new ActiveDirectoryScanTaskEnginePlugin().GetPluginServices(new List<IFeature>());
            // The cast lets Append take an element of the list's IFeature type.
            return ConnectorScan.Start(activeDirectory == null ? services : services.Where(s => !(s is IActiveDirectory)).Append((IFeature)activeDirectory));
        }

        /// <summary>
        /// Each call deserializes the JSON again, so every test gets its own directory and changes
        /// made in one test do not carry into another.
        /// </summary>
        private static InMemoryActiveDirectoryService inMemory()
            => new InMemoryActiveDirectoryService(new JsonObjectSerializerService().Deserialize<ResourceData[]>(ConnectorScan.TestData("testActiveDirectoryData.json")));

        /// <summary>
        /// The connector registry is asked for technology 1. The connector it returns works on
        /// whatever directory the given service manager holds.
        /// </summary>
        private static ITechnologyModificationConnector modification(welvanix.core.framework.services.ServiceManager serviceManager)
            => serviceManager.GetFeature<ITechnologyConnectorRegistry>().GetTechnologyConnector(1).ModificationConnector;

        [Fact]
        public void InMemoryScanGivesEntriesMembersAndAcls()
        {
            var activeDirectory = inMemory();
            // The walk starts at the domain root. Resources are keyed by Name, so ToDictionary
            // would throw if two entries shared a name.
            var resources = ConnectorScan.Walk(start(activeDirectory), 1, "LDAP://test.local/DC=test,DC=local").ToDictionary(r => r.Name);

            // The five names are the domain root "test", the Staff OU, the two users and the
            // group.
            Assert.Equal(new[] { "alice", "bob", "Staff", "team", "test" }, resources.Keys.OrderBy(n => n));
            Assert.Equal(ObjectTypes.DirectoryGroup, resources["team"].ObjectType);
            Assert.Equal(ObjectTypes.DirectoryUser, resources["alice"].ObjectType);
            Assert.Equal("CN=alice," + Staff, resources["team"].Properties.Single(p => p.Name == "member").Values.Single());
            Assert.Equal(3, resources["alice"].Acl.Aces.Length);
            Assert.Equal("S-1-5-21-1-2-3-512", resources["Staff"].Acl.OwnerAccountReference.Id);
            // The schema names that ACEs refer to by GUID.
            var schema = activeDirectory.GetTechnologyConfiguration(null, null).ConfigurationValues;
            // Single throws if the scope holds no value for the GUID, or more than one.
            Assert.Equal("User-Force-Change-Password", schema.Single(v => v.ScopeId == ActiveDirectoryConfigurationScopeIds.ExtendedRightNames && v.ValueId == "00299570-246d-11d0-a768-00aa006e0529").Value);
            Assert.Equal("member", schema.Single(v => v.ScopeId == ActiveDirectoryConfigurationScopeIds.PropertyNames && v.ValueId == "bf9679c0-0de6-11d0-a285-00aa003049e2").Value);
        }

        [Fact]
        public void InMemoryModificationChangesPropertyAndMembership()
        {
            var activeDirectory = inMemory();
            var serviceManager = start(activeDirectory);
            // The connector comes from the same manager as the in-memory directory, so its changes
            // can be read back from activeDirectory.
            var connector = modification(serviceManager);
            var team = "LDAP://test.local/CN=team," + Staff;

            // This replaces bob's description with the single value "lead".
            connector.ChangeObjectProperties(serviceManager, null, 1, new ModifyActionData(), "LDAP://test.local/CN=bob," + Staff, new[] { new ModifyObjectPropertyData { PropertyName = "description", NewValue = new[] { "lead" } } });
            // The group is named by its full LDAP URI, but members are named by DN. Going by the
            // asserts below, the first nested array (alice) is removed from the group and the
            // second (bob) is added. Each inner array lines up with the group at the same index.
            connector.ChangeGroupMembers(serviceManager, null, 1, new ModifyActionData(), team, new[] { new AccountReferenceData { Id = team, Type = 4 } },
                new[] { new[] { new AccountReferenceData { Id = "CN=alice," + Staff, Type = 4 } } }, new[] { new[] { new AccountReferenceData { Id = "CN=bob," + Staff, Type = 4 } } });

            // bob's memberOf is read back as well as the group's member, so the assert shows the
            // directory keeps both sides of the link in step.
            var bob = activeDirectory.GetProperties(new ScanResourceData { Uri = "LDAP://test.local/CN=bob," + Staff }, null);
            Assert.Equal("lead", bob["description"].Single());
            Assert.Equal("CN=team," + Staff, bob["memberOf"].Single());
            Assert.Equal("CN=bob," + Staff, activeDirectory.GetProperties(new ScanResourceData { Uri = team }, null)["member"].Single());
            // An object that is not there is refused (Mono cannot build ActiveDirectoryObjectNotFoundException: it throws NotImplementedException instead).
            Assert.ThrowsAny<Exception>(() => connector.ChangeObjectProperties(serviceManager, null, 1, new ModifyActionData(), "LDAP://test.local/CN=nobody," + Staff, new[] { new ModifyObjectPropertyData { PropertyName = "description", NewValue = new[] { "x" } } }));
        }

        [Fact]
        public void MoveThroughAScriptThatCannotRunFails()
        {
            // GetTempFileName creates an empty file. In the second attempt, the script therefore
            // exists but still cannot run.
            var script = Path.GetTempFileName();
            // The lookup lambda reads this dictionary on every call. A key added later, as the
            // script file is below, counts for the next move without restarting anything. The
            // runAs value "alice" has no domain part.
            var settings = new Dictionary<string, object> { ["moveObject.activeDirectory.usePowerShellScript"] = true, ["moveObject.activeDirectory.PowerShellRunAs"] = "alice" };
            // This does the same as start(inMemory()), but also passes a settings lookup. Unknown
            // keys give null.
            var serviceManager = ConnectorScan.Start(new ActiveDirectoryScanTaskEnginePlugin().GetPluginServices(new List<IFeature>()).Where(s => !(s is IActiveDirectory)).Append(inMemory()),
                key => settings.TryGetValue(key, out var value) ? value : null);
            // Each call to move asks the connector again, so each tuple assert runs two moves.
            ModifyResultData move() => modification(serviceManager).MoveObject(serviceManager, null, 1, new ModifyActionData(), "LDAP://test.local/CN=bob," + Staff, "LDAP://test.local/DC=test,DC=local").Single();

            // No script file is configured.
            Assert.Equal((true, int.MaxValue), (move().IsFinished, move().ResultCode));
            // The script engine needs runAs as domain\user.
            settings["moveObject.activeDirectory.PowerShellScriptFile"] = script;
            Assert.Equal((true, int.MaxValue), (move().IsFinished, move().ResultCode));
            File.Delete(script);
        }

        [Fact]
        public void ChildUriLiesUnderItsParent()
        {
            var configuration = new ActiveDirectoryTechnologyConfigurationConnector();
            // IsChildUri takes the parent first. bob's DN ends with the root's DN on the same
            // host, so it counts as a child.
            Assert.True(configuration.IsChildUri("LDAP://test.local/DC=test,DC=local", "LDAP://test.local/CN=bob," + Staff));
            // Swapping the arguments gives false, so the relation only holds one way.
            Assert.False(configuration.IsChildUri("LDAP://test.local/CN=bob," + Staff, "LDAP://test.local/DC=test,DC=local"));
        }

        [Fact]
        public void ScanAndMembershipChangeAgainstSlapd()
        {
            // A unique temp folder holds the schema, config, LDIF and mdb database, so runs do not
            // get in each other's way.
            var directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "slapd-" + Guid.NewGuid().ToString("N"))).FullName;
            // Binding to port 0 lets the OS pick a free port. The listener is stopped right away
            // so slapd can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // A small schema adds the sAMAccountName attribute and the "user" and "group" object
            // classes, so the entries carry the attribute and class names the connector reads.
            File.WriteAllText(Path.Combine(directory, "ad.schema"),
                "attributetype ( 1.3.6.1.4.1.4203.666.1.1 NAME 'sAMAccountName' EQUALITY caseIgnoreMatch SYNTAX 1.3.6.1.4.1.1466.115.121.1.15 )\n" +
                "objectclass ( 1.3.6.1.4.1.4203.666.2.1 NAME 'user' SUP inetOrgPerson STRUCTURAL MAY sAMAccountName )\n" +
                "objectclass ( 1.3.6.1.4.1.4203.666.2.2 NAME 'group' SUP top STRUCTURAL MUST cn MAY ( member $ sAMAccountName $ description ) )\n");
            // The config loads the standard schemas plus ad.schema, keeps the mdb database in the
            // temp folder, and allows anonymous updates with write access to everything. This lets
            // the connector read and write without binding.
            File.WriteAllText(Path.Combine(directory, "slapd.conf"), string.Join("\n",
                "include /etc/ldap/schema/core.schema", "include /etc/ldap/schema/cosine.schema", "include /etc/ldap/schema/inetorgperson.schema", $"include {directory}/ad.schema",
                "allow update_anon", "modulepath /usr/lib/ldap", "moduleload back_mdb", "database mdb", "suffix \"dc=test,dc=local\"", $"directory {directory}", "access to * by * write", ""));
            // Entries: the root, the Staff OU, alice, bob, and team with alice as its only member.
            File.WriteAllText(Path.Combine(directory, "data.ldif"),
                "dn: dc=test,dc=local\nobjectClass: dcObject\nobjectClass: organization\ndc: test\no: test\n\n" +
                $"dn: {Staff}\nobjectClass: organizationalUnit\nou: Staff\n\n" +
                $"dn: CN=alice,{Staff}\nobjectClass: user\ncn: alice\nsn: A\nsAMAccountName: alice\n\n" +
                $"dn: CN=bob,{Staff}\nobjectClass: user\ncn: bob\nsn: B\nsAMAccountName: bob\n\n" +
                $"dn: CN=team,{Staff}\nobjectClass: group\ncn: team\nsAMAccountName: team\nmember: CN=alice,{Staff}\n");
            // slapadd loads the LDIF into the database before the server starts. WaitForExit makes
            // sure the data is complete first.
            Process.Start(new ProcessStartInfo("/usr/sbin/slapadd", $"-f {directory}/slapd.conf -l {directory}/data.ldif") { UseShellExecute = false }).WaitForExit();
            // slapd listens only on the chosen loopback port. -d keeps it in the foreground, so
            // this Process is the server itself and Kill stops it.
            using var slapd = Process.Start(new ProcessStartInfo("/usr/sbin/slapd", $"-f {directory}/slapd.conf -h ldap://127.0.0.1:{port}/ -d 0") { UseShellExecute = false });
            try
            {
                // Polls up to 100 times, 100 ms apart (about 10 seconds), until a TCP connect
                // works. The test goes on after that either way.
                for (var tries = 0; !connects(port) && tries < 100; tries++) Thread.Sleep(100);
                // With no argument, the plugin's own directory service talks to slapd.
                var serviceManager = start();
                var root = $"LDAP://127.0.0.1:{port}/DC=test,DC=local";
                // Names are lowercased because the server may return them in a different case from
                // the in-memory data. This is why "Staff" shows up as "staff".
                var resources = ConnectorScan.Walk(serviceManager, 1, root).ToDictionary(r => r.Name.ToLower());

                Assert.Equal(new[] { "alice", "bob", "staff", "team", "test" }, resources.Keys.OrderBy(n => n));
                Assert.Equal(ObjectTypes.DirectoryUser, resources["alice"].ObjectType);
                // The DN case may differ from the LDIF, so the compare ignores case.
                Assert.Equal($"cn=alice,{Staff}", resources["team"].Properties.Single(p => p.Name == "member").Values.Single(), StringComparer.OrdinalIgnoreCase);
                // Mono reads no security descriptors: the ACL is marked unreadable.
                Assert.Equal(32L, resources["team"].AclFlags);

                // The URI from the scan is used, so the group is named the way the server returned
                // it.
                var team = resources["team"].Uri;
                // There is nothing to remove (null), and bob is added.
                modification(serviceManager).ChangeGroupMembers(serviceManager, null, 1, new ModifyActionData(), team, new[] { new AccountReferenceData { Id = team, Type = 4 } }, null,
                    new[] { new[] { new AccountReferenceData { Id = $"CN=bob,{Staff}", Type = 4 } } });
                // Two member values means alice kept her membership and bob was added.
                var members = serviceManager.GetFeature<IActiveDirectory>().SearchObjectProperty(root, "cn", "team", "member");
                Assert.Equal(2, members.Length);

                // An unreachable server gives the resource errors instead of properties and children.
                var unreachable = ConnectorScan.Walk(serviceManager, 1, $"LDAP://127.0.0.1:1/DC=test,DC=local").Single();
                Assert.Null(unreachable.Properties);
                // The connection failure is asserted by message id 131.
                Assert.Contains(unreachable.Errors, error => error.Message?.Id == 131);
            }
            finally
            {
                // Killing the server and deleting the folder in finally leaves nothing behind when
                // an assert fails.
                slapd.Kill();
                Directory.Delete(directory, true);
            }
        }

        /// <summary>
        /// Returns true once a TCP connection to the port opens. A SocketException means the server
        /// is not listening yet.
        /// </summary>
        private static bool connects(int port)
        {
            try { using var client = new TcpClient("127.0.0.1", port); return true; }
            catch (SocketException) { return false; }
        }
    }
}

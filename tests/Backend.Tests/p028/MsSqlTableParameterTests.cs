/*
 * Checks that preparing an MS SQL command turns arrays of input records into a DataTable on its
 * table-valued parameter. Each test wires a command collection through the storage plugin,
 * registers one command whose single parameter names a table type, prepares it on a fresh
 * SqlCommand and reads back the first row's cells.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using welvanix.core.framework.data.database;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services.database;
using welvanix.core.storages.mssql.services;
using welvanix.technologies.storages.mssql.data;
using welvanix.technologies.storages.mssql.plugins;
using Xunit;

namespace Backend.Tests.p028
{
    public class MsSqlTableParameterTests
    {
        [Fact]
        public void AccountRowsCarryUnsetValuesAsNull()
        {
            var commands = new MsSqlDataBaseCommandCollectionService();
            // The returned services are not kept; the call is made for what it does to the two
            // services passed in.
            new MsSqlStoragePlugin().GetPluginServices(new List<IFeature> { new DataBaseSchemaManagerService(), commands });
            commands.RegisterCommands(new[] { new DataBaseCommandData { Name = "addAccounts", SqlCommandText = "SELECT 1", Parameters = new[] { new DataBaseCommandParameterData { Name = "@Accounts", TypeName = "technologies.AccountTableType" } } } });

            var accounts = new[] { new InputAccountData { AccountId = 4, TechnologyId = 2, Name = "bob", IsActive = true } };
            // The parameter value is cast to DataTable, and Rows[0] is the only row, built from
            // the single account.
            var row = ((DataTable)commands.PrepareCommand("addAccounts", new SqlCommand(), new Dictionary<string, object> { { "@Accounts", accounts } }).Parameters[0].Value).Rows[0];

            // Name and the ids come through as set, while columns 3 and 5, never set, hold DBNull
            // and column 2 holds 0.
            Assert.Equal(new object[] { 4, 2, 0, DBNull.Value, "bob", DBNull.Value, true }, new[] { row[0], row[1], row[2], row[3], row[4], row[5], row[6] });
        }

        [Fact]
        public void ResourceRowsPutUriHashAndSkippedNamesInTheirColumns()
        {
            var commands = new MsSqlDataBaseCommandCollectionService();
            new MsSqlStoragePlugin().GetPluginServices(new List<IFeature> { new DataBaseSchemaManagerService(), commands });
            commands.RegisterCommands(new[] { new DataBaseCommandData { Name = "addResources", SqlCommandText = "SELECT 1", Parameters = new[] { new DataBaseCommandParameterData { Name = "@Resources", TypeName = "technologies.ResourceTableType" } } } });

            var resources = new[] { new InputResourceData { Id = 5, Uri = @"\\srv\data\a", UriHash = new byte[] { 1, 2 }, SkippedParentNames = new[] { "x" }, Name = "a" } };
            var row = ((DataTable)commands.PrepareCommand("addResources", new SqlCommand(), new Dictionary<string, object> { { "@Resources", resources } }).Parameters[0].Value).Rows[0];

            // Columns are read by name: the skipped names arrive as the JSON text ["x"], the hash
            // bytes compare equal, and Uri lands in _relative_uri.
            Assert.Equal(new object[] { "[\"x\"]", new byte[] { 1, 2 }, @"\\srv\data\a", "a" }, new[] { row["_skipped_parent_names"], row["_resource_uri_hash"], row["_relative_uri"], row["_name"] });
        }
    }
}

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using welvanix.core.framework.data.database;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services.database;
using welvanix.core.storages.mssql.data;
using welvanix.core.storages.mssql.plugins;
using welvanix.core.storages.mssql.services;
using Xunit;

namespace Backend.Tests.p019
{
    public class MsSqlTableParameterTests
    {
        private static SqlParameterCollection prepare(string typeName, object value)
        {
            // The plugin builds the real command collection. It needs a schema manager among the
            // given features.
            var commands = new MsSqlStoragePlugin().GetPluginServices(new List<IFeature> { new DataBaseSchemaManagerService() }).OfType<MsSqlDataBaseCommandCollectionService>().Single();
            commands.RegisterCommands(new[] { new DataBaseCommandData { Name = "test", SqlCommandText = "SELECT 1", Parameters = new[] { new DataBaseCommandParameterData { Name = "@Values", TypeName = typeName } } } });
            return commands.PrepareCommand("test", new SqlCommand(), new Dictionary<string, object> { { "@Values", value } }).Parameters;
        }

        [Fact]
        public void OrderedArraysBecomeRowsWithTheirPositions()
        {
            var parameter = prepare("core.OrderedStringTableType", new[] { "b", "a" })[0];
            var table = (DataTable)parameter.Value;

            Assert.Equal(SqlDbType.Structured, parameter.SqlDbType);
            // Each element becomes a row of value and zero-based position: "b",0 then "a",1.
            Assert.Equal(new object[] { "b", 0, "a", 1 }, table.Rows.Cast<DataRow>().SelectMany(r => r.ItemArray));
        }

        [Fact]
        public void RowSourcesFillTheirTableTypeByPositionAlsoWhenNamedInBrackets()
        {
            var task = new InputTaskPipelineTaskData { TaskId = "t1", IsHidden = true, Ratio = 3, State = 2 };
            var table = (DataTable)prepare("[tasks].[TaskPipelineTaskTableType]", new[] { task })[0].Value;

            // The bracketed schema and type name resolve to a 12-column table. Unset fields become
            // DBNull, and IsHidden true is stored as 1.
            Assert.Equal(12, table.Columns.Count);
            Assert.Equal(new object[] { DBNull.Value, "t1", DBNull.Value, DBNull.Value, 1, 3, 2 }, table.Rows[0].ItemArray.Take(7));
        }

        [Fact]
        public void PlainArraysGoToTheCoreTableTypeOfTheirElement()
        {
            var parameter = prepare("System.Int32[]", new[] { 4, 5 })[0];

            // A CLR array type name maps to the one-column core table type named after its
            // element.
            Assert.Equal("[core].[Int32TableType]", parameter.TypeName);
            Assert.Equal(new object[] { 4, 5 }, ((DataTable)parameter.Value).Rows.Cast<DataRow>().Select(r => r[0]));
        }

        [Fact]
        public void AnUnknownTableTypeIsRefused()
        {
            // An unknown table type fails while the command is prepared, not when it runs.
            Assert.Throws<ArgumentException>(() => prepare("core.UnknownTableType", new[] { 1 }));
        }
    }
}

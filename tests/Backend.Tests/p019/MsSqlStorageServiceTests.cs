/*
 * Tests two MS SQL storage pieces against an IDataBaseCommandExecution RealProxy whose answers
 * come from a test function. The claim storage's private command-execution field is swapped for
 * the proxy, and the returned claim ids must keep their order. The tasks schema converter must let
 * a failing pipeline query escape from PrepareSchema.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using welvanix.core.framework.data.security;
using welvanix.core.framework.interfaces.database;
using welvanix.core.framework.services;
using welvanix.core.storages.mssql.schemaConverters;
using welvanix.core.storages.mssql.services;
using Xunit;

namespace Backend.Tests.p019
{
    public class MsSqlStorageServiceTests
    {
        // Answers every query through the given function, as the database would.
        private sealed class Queries(Func<Dictionary<string, object>, DataSet> query) : RealProxy(typeof(IDataBaseCommandExecution))
        {
            /// <summary>
            /// Only QueryCommand is served, by passing its second argument, the parameter map, to
            /// the query function; other calls return null. An exception from the function goes
            /// back in the ReturnMessage, so the caller sees it thrown.
            /// </summary>
            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                try
                {
                    return new ReturnMessage(call.MethodName == "QueryCommand" ? query((Dictionary<string, object>)call.Args[1]) : null, null, 0, call.LogicalCallContext, call);
                }
                catch (Exception exception)
                {
                    return new ReturnMessage(exception, call);
                }
            }
        }

        [Fact]
        public void ClaimIdsComeBackInTheOrderAskedAlsoForAReferenceWithoutId()
        {
            var claims = new MsSqlClaimStorageService();
            // The field is declared on the base class MsSqlCoreBaseStorageService, so it is looked
            // up on that type.
            typeof(MsSqlCoreBaseStorageService).GetField("dataBaseCommandExecution", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(claims, new Queries(parameters =>
            {
                var table = new DataTable();
                table.Columns.Add("_id", typeof(int));
                // Adds one row per reference id passed, numbered from 10, so ids follow the order
                // of the parameter array.
                foreach (var id in (string[])parameters["@AccountReferenceIds"]) table.Rows.Add(table.Rows.Count + 10);
                var dataSet = new DataSet();
                dataSet.Tables.Add(table);
                return dataSet;
            }).GetTransparentProxy());

            // Two ids come back, so the reference without an Id is still passed to the query and
            // keeps its place first.
            Assert.Equal(new[] { 10, 11 }, claims.GetClaimIds(new[] { new AccountReferenceData { Type = 1 }, new AccountReferenceData { Type = 1, Id = "CORP\\admins" } }));
        }

        [Fact]
        public void PipelinesThatCannotBeReadStopTheTasksSchemaUpgrade()
        {
            // Every query made through this proxy throws.
            var failing = (IDataBaseCommandExecution)new Queries(_ => throw new InvalidOperationException("no pipelines")).GetTransparentProxy();

            // The exception from reading the pipelines must come out of PrepareSchema as the same
            // type rather than being swallowed.
            Assert.Throws<InvalidOperationException>(() => new CoreTasksV2SchemaConverter().PrepareSchema(new ServiceManager(), failing));
        }
    }
}

/*
 * Tests MsSqlDataBaseCommandExecutionService. ScriptsRunBatchByBatch calls its non-public
 * ExecuteCommand through reflection, on an IDbCommand RealProxy that records every batch run.
 * HandleError, also non-public, is called the same way with SqlExceptions built from non-public
 * SqlError and SqlErrorCollection members. The public schema-version script and LIKE escaping are
 * checked directly.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using welvanix.core.storages.mssql.extensions;
using welvanix.core.storages.mssql.services;
using Xunit;

namespace Backend.Tests.p019
{
    public class MsSqlCommandExecutionTests
    {
        /// <summary>
        /// xUnit creates a new test-class instance for each test, so each test gets a fresh
        /// service.
        /// </summary>
        private readonly MsSqlDataBaseCommandExecutionService service = new MsSqlDataBaseCommandExecutionService();

        // Records the text of every batch the service runs.
        private sealed class RecordingCommand : RealProxy
        {
            /// <summary>
            /// Holds the trimmed command text at each ExecuteNonQuery call, in order.
            /// </summary>
            public readonly List<string> Executed = new List<string>();
            private string text;
            public RecordingCommand() : base(typeof(IDbCommand)) { }
            /// <summary>
            /// Only the CommandText getter and setter and ExecuteNonQuery are served; every other
            /// member returns null, and ExecuteNonQuery returns 0.
            /// </summary>
            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                object result = null;
                if (call.MethodName == "set_CommandText") text = (string)call.Args[0];
                else if (call.MethodName == "get_CommandText") result = text;
                else if (call.MethodName == "ExecuteNonQuery") { Executed.Add(text.Trim()); result = 0; }
                return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
            }
        }

        /// <summary>
        /// Finds a non-public instance method by name and argument count; Single throws unless
        /// exactly one method matches.
        /// </summary>
        private object invoke(string name, params object[] args) =>
            typeof(MsSqlDataBaseCommandExecutionService).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic).Single(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(service, args);

        private static SqlException sqlException(int number, byte errorClass)
        {
            // Uses the SqlError constructor with the fewest parameters. The values fill its
            // leading parameters in order, and any further parameters get default values.
            var constructor = typeof(SqlError).GetConstructors(BindingFlags.Instance | BindingFlags.NonPublic).OrderBy(c => c.GetParameters().Length).First();
            var values = new object[] { number, (byte)0, errorClass, "server", "message", "procedure", 0 };
            var error = constructor.Invoke(constructor.GetParameters().Select((p, i) => i < values.Length ? values[i] : (p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null)).ToArray());
            var errors = (SqlErrorCollection)Activator.CreateInstance(typeof(SqlErrorCollection), true);
            typeof(SqlErrorCollection).GetMethod("Add", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(errors, new[] { error });
            // CreateException receives the one-error collection and a server version string.
            return (SqlException)typeof(SqlException).GetMethod("CreateException", BindingFlags.Static | BindingFlags.NonPublic, null, new[] { typeof(SqlErrorCollection), typeof(string) }, null).Invoke(null, new object[] { errors, "11.0" });
        }

        [Fact]
        public void ScriptsRunBatchByBatchSplitAtLinesHoldingOnlyGo()
        {
            var recorder = new RecordingCommand();
            var command = (IDbCommand)recorder.GetTransparentProxy();
            // The splitting lines are " GO " padded with spaces and a lowercase "go". "GO 5" and a
            // GO inside a trailing comment are not splitting lines.
            command.CommandText = "SELECT 1\r\n GO \r\ngo\r\nSELECT 2\r\nGO 5\r\nSELECT 3 -- GO";

            invoke("ExecuteCommand", command, (Action<string>)(_ => { }), false);

            // Two consecutive GO lines do not yield an empty batch, and the second batch keeps its
            // GO 5 line and its comment; carriage returns are stripped before comparing.
            Assert.Equal(new[] { "SELECT 1", "SELECT 2\nGO 5\nSELECT 3 -- GO" }, recorder.Executed.Select(b => b.Replace("\r", "")));
        }

        [Fact]
        public void SchemaScriptRunsOnlyBelowTheNewVersionWithQuotesEscaped()
        {
            // The schema id contains a quote, the version is 7, and the script has a quote and
            // ends with a GO line.
            var text = service.GetSchemaVersionCommandText("o'x", 7, "PRINT 'a'\r\nGO");

            // The id's quote is doubled twice over, because the id lands in a string literal that
            // is itself quoted again.
            Assert.Contains("WHERE [_schema_id] = ''o''''x'''", text);
            // The script runs only when 7 is above the stored @__version.
            Assert.Contains("IF 7 > @__version BEGIN", text);
            // The script's own quotes are doubled, and it is indented by eight spaces inside the
            // BEGIN block.
            Assert.Contains("        PRINT ''a''", text);
            Assert.EndsWith("END" + Environment.NewLine + Environment.NewLine + "GO" + Environment.NewLine, text);
        }

        [Fact]
        public void LikePatternsKeepAQuoteDoubledInItsBrackets()
        {
            // The quote is doubled inside its brackets, and %, _ and [ are each wrapped in
            // brackets so LIKE reads them literally.
            Assert.Equal("O['']Brien [%][_][[]", "O'Brien %_[".ToSqlLikeString());
        }

        /// <summary>
        /// The error number and class pick the outcome. Deadlock 1205 is retried. Timeout -2 is
        /// retried with a longer timeout. Errors 10054 and 233 are retried after closing the
        /// connection. Error 547 is logged and thrown.
        /// </summary>
        [Theory]
        [InlineData(1205, 13, "Retry")]
        [InlineData(-2, 11, "Retry, IncreaseTimeout")]
        [InlineData(10054, 20, "Retry, CloseConnection")]
        [InlineData(233, 16, "Retry, CloseConnection")]
        [InlineData(547, 16, "Log, Throw")]
        public void SqlErrorsAreRetriedOrThrownByKind(int number, byte errorClass, string expected)
        {
            // The result prints as a comma-joined flag list, so several actions can be combined.
            Assert.Equal(expected, invoke("HandleError", sqlException(number, errorClass)).ToString());
        }

        [Fact]
        public void OtherExceptionsAreLoggedAndThrown()
        {
            // An exception that is not a SqlException is logged and thrown, never retried.
            Assert.Equal("Log, Throw", invoke("HandleError", new InvalidOperationException()).ToString());
        }
    }
}

/*
 * Converts stored task pipeline definitions into SQL that rewrites pipeline and pipeline-task
 * columns with serialized values. PrepareSchema reads every definition through the v3 query and
 * deserializes it. It builds one UPDATE script with BuildSqlCommand and registers that script
 * under CommandId. FinalizeSchema then runs the command by that same id, so it only finds
 * something to run if PrepareSchema registered it first. Failures in either step are logged
 * through ILogger, when one is available, and are not rethrown.
 */
namespace welvanix.core.storages.mssql.schemaConverters
{
  using System;
  using System.Data;
  using System.Diagnostics.CodeAnalysis;
  using System.Linq;
  using welvanix.core.framework.data.database;
  using welvanix.core.framework.data.tasks;
  using welvanix.core.framework.interfaces.database;
  using welvanix.core.framework.interfaces.logging;
  using welvanix.core.framework.interfaces.serialization;
  using welvanix.core.framework.services;
  using welvanix.core.storages.mssql.extensions;

  /// <summary>
  /// Schema converter for task pipeline v4 schema.
  /// </summary>
  public sealed class CoreTasksV4SchemaConverter
  {
    /// <summary>
    /// Shared key that ties the command registered in PrepareSchema to the one executed in
    /// FinalizeSchema.
    /// </summary>
    private const string CommandId = "core.tasks.v4.convertPipelines";

    /// <summary>
    /// Prepare schema migration.
    /// </summary>
    /// <param name="serviceManager">Current <see cref="ServiceManager"/> to use to get depending features.</param>
    /// <param name="dataBaseCommandExecution"><see cref="IDataBaseCommandExecution"/>.</param>
    [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Must be done to log message")]
    public void PrepareSchema(ServiceManager serviceManager, IDataBaseCommandExecution dataBaseCommandExecution)
    {
      // Any failure here, from the query, a cast or deserialization, ends preparation without
      // registering the command; FinalizeSchema's execute then fails and is logged in turn.
      try
      {
        var objectSerializer = serviceManager.GetFeature<IObjectSerializer>();
        var dataBaseCommandCollection = serviceManager.GetFeature<IDataBaseCommandCollection>();
        Tuple<Guid, TaskPipelineDefinitionData>[] pipelines;
        using (var result = dataBaseCommandExecution.QueryCommand("core.getTaskPipelineDefinitions.v3", null))
        {
          // Each row's _id must hold a Guid and _definition a string; a DBNull in either fails the
          // cast and aborts the whole batch.
          pipelines = result.Tables[0].Rows.Cast<DataRow>().Select(dataRow => new Tuple<Guid, TaskPipelineDefinitionData>((Guid)dataRow["_id"], objectSerializer.Deserialize<TaskPipelineDefinitionData>((string)dataRow["_definition"], true))).ToArray();
        }
        // The whole script becomes one command; with no pipelines the command text is an empty
        // string.
        dataBaseCommandCollection.RegisterCommands(new DataBaseCommandData[] { new DataBaseCommandData() { Name = CommandId, SqlCommandText = this.BuildSqlCommand(objectSerializer, pipelines) } });
      }
      catch (Exception ex)
      {
        serviceManager.GetFeature<ILogger>()?.Error(nameof(CoreTasksV4SchemaConverter), $"Failed to convert pipeline data: {ex.Message}");
      }
    }

    /// <summary>
    /// Generate SQL command to update schema.
    /// </summary>
    /// <param name="objectSerializer"><see cref="IObjectSerializer"/>.</param>
    /// <param name="pipelines">Pipelines to update.</param>
    /// <returns>SQL command.</returns>
    public string BuildSqlCommand(IObjectSerializer objectSerializer, Tuple<Guid, TaskPipelineDefinitionData>[] pipelines)
    {
      // Produces one line per statement: for a pipeline with two tasks, three UPDATE lines, the
      // pipeline row first and then one per task.
      var result = new System.Text.StringBuilder();
      foreach (var pipelineInformation in pipelines)
      {
        var pipelineId = pipelineInformation.Item1;
        var pipeline = pipelineInformation.Item2;
        // Name and description are serialized first and then passed through ToSqlValueString
        // before being placed inside N'...' literals. The Guid is written in its default
        // hyphenated form.
        result.AppendLine($@"UPDATE [tasks].[_pipelines] SET [_name] = N'{objectSerializer.Serialize(pipeline.Name).ToSqlValueString()}', [_description] = N'{objectSerializer.Serialize(pipeline.Description).ToSqlValueString()}' WHERE [_id] = '{pipelineId}';");
        foreach (var task in pipeline.Tasks)
        {
          // Rows are matched by pipeline id plus task id. The four task fields are stored
          // serialized, while TaskId itself is only passed through ToSqlValueString.
          result.AppendLine(@"UPDATE [tasks].[_pipeline_tasks] SET [_finished_task_ids] = N'" + objectSerializer.Serialize(task.FinishedTaskIds).ToSqlValueString() + @"', [_variable_calculation_expressions] = N'" + objectSerializer.Serialize(task.VariableCalculationExpressions).ToSqlValueString() + @"', [_start_log_message] = N'" + objectSerializer.Serialize(task.StartLogMessage).ToSqlValueString() + @"', [_finish_log_message] = N'" + objectSerializer.Serialize(task.FinishLogMessage).ToSqlValueString() + @"' " + $@" WHERE [_pipeline_id] = '{pipelineId}' AND [_task_id] = N'{task.TaskId.ToSqlValueString()}';");
        }
      }
      return result.ToString();
    }

    /// <summary>
    /// Finalized schema migration (Will be executed after create or migrate of schema).
    /// </summary>
    /// <param name="serviceManager">Current <see cref="ServiceManager"/> to use to get depending features.</param>
    /// <param name="dataBaseCommandExecution"><see cref="IDataBaseCommandExecution"/>.</param>
    [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Must be done to log message")]
    public void FinalizeSchema(ServiceManager serviceManager, IDataBaseCommandExecution dataBaseCommandExecution)
    {
      try
      {
        // No parameters are passed; the SQL text was fixed at registration time.
        dataBaseCommandExecution.ExecuteCommand(CommandId, null);
      }
      catch (Exception ex)
      {
        serviceManager.GetFeature<ILogger>()?.Error(nameof(CoreTasksV4SchemaConverter), $"Failed to convert pipeline data: {ex.Message}");
      }
    }
  }
}

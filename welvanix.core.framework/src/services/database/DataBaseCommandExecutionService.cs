/*
 * Runs named database commands for a provider-specific subclass over a small pool of reused
 * connections, and handles retries, longer timeouts and health reporting. Each public call leases
 * a PoolConnection, opens it with openConnection and prepares the command through the injected
 * command collection. Any failure goes to HandleError, whose flags decide whether to log, shut
 * down, throw, retry, close the connection or double the timeout. Startup reads and tests the
 * database configuration, stores the connection string that every later call uses, and claims the
 * service instance id. The activeCommandIds list, guarded by its own lock, and the
 * executed-command counter feed the periodic health details; Shutdown unregisters the timers,
 * releases the instance id and empties the pool.
 */
using welvanix.core.framework.constants.system;
using welvanix.core.framework.constants.security;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.attributes;
using welvanix.core.framework.data.database;
using welvanix.core.framework.data.security;
using welvanix.core.framework.exceptions;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.database;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.program;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.interfaces.system;
using welvanix.core.framework.interfaces.timer;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;

///////////////////////////////////////////////////////////////////////////////
//
namespace welvanix.core.framework.services.database
{
  /// <summary>
  /// Command-Execution
  /// </summary>
  /// <typeparam name="TConnection">Connection-Type</typeparam>
  /// <typeparam name="TConnectionStringBuilder">Connection-StringBuilder-Type</typeparam>
  /// <typeparam name="TCommand">Command-Type</typeparam>
  /// <typeparam name="TDataAdapter">DataAdapter-Type</typeparam>
  /// <typeparam name="TDataBaseConfiguration">Data-Base-Configuration-Type</typeparam>
  public abstract class DataBaseCommandExecutionService<TConnection, TConnectionStringBuilder, TCommand, TDataAdapter, TDataBaseConfiguration>
    : Service, IDataBaseCommandExecution, IFeature
    where TConnection : System.Data.Common.DbConnection
    where TConnectionStringBuilder : System.Data.Common.DbConnectionStringBuilder, new()
    where TCommand : System.Data.Common.DbCommand
    where TDataAdapter : System.Data.Common.DbDataAdapter, new()
    where TDataBaseConfiguration : class, IDataBaseConfigurationData

  {
    ////////////////////////////////////////////////////////////////////////////
    #region Constant

    /// <summary>
    /// Default Max-Connection-Age
    /// </summary>
    private const Int32 DefaultMaxConnectionAgeMinutes = 10;

    /// <summary>
    /// Default Command-Timeout
    /// </summary>
    private const Int32 DefaultCommandTimeout = 8 * (60 * 60);

    #endregion


    ////////////////////////////////////////////////////////////////////////////
    #region Delegate

    /// <summary>
    /// Error-Result
    /// </summary>
    [Flags]
    protected enum ErrorResult
      : Int32
    {
      /// <summary>
      /// The values are single bits, so HandleError can return a combination such as Log | Retry
      /// (9) or Log | Throw (5), and handleDatabaseCommandExecutionError tests each bit on its own
      /// with HasFlag. Nothing (0) means the error is ignored: the attempt counts as finished and
      /// no retry follows.
      /// </summary>
      Nothing                   = 0,
      /// <summary>
      /// Writes the exception, command text and parameters as JSON to the error log before any
      /// other flag is acted on.
      /// </summary>
      Log                       = 1,
      /// <summary>
      /// Sets the component health to error and starts a program shutdown; the current call still
      /// goes on to the checks for the remaining flags.
      /// </summary>
      Shutdown                  = 2,
      /// <summary>
      /// Ends handling with a StorageException, so the IncreaseTimeout and Retry bits set in the
      /// same result are never reached.
      /// </summary>
      Throw                     = 4,
      /// <summary>
      /// Retries the same command after a random pause, up to the limit checked in
      /// handleDatabaseCommandExecutionError.
      /// </summary>
      Retry                     = 8,
      /// <summary>
      /// Marks the leased connection as ForceClose, so PoolConnection.Dispose closes it instead of
      /// putting it back into the pool.
      /// </summary>
      CloseConnection           = 16,
      /// <summary>
      /// Doubles the timeout factor used for the next attempt: 1, 2, 4 and so on, times the
      /// configured command timeout.
      /// </summary>
      IncreaseTimeout           = 32
    }

    #endregion


    ////////////////////////////////////////////////////////////////////////////
    #region Field

    /// <summary>
    /// Connection-String
    /// </summary>
    private String connectionString;

    /// <summary>
    /// Last-Executed-Command-Count
    /// </summary>
    private Int64 lastExecutedCommandCount;

    /// <summary>
    /// Executed-Command-Count
    /// </summary>
    private Int64 executedCommandCount;

    /// <summary>
    /// Database-Data-Bytes
    /// </summary>
    private Int64 databaseDataBytes;

    /// <summary>
    /// Database-Log-Bytes
    /// </summary>
    private Int64 databaseLogBytes;

    /// <summary>
    /// Database-Free-Disk-Space-Percentage
    /// </summary>
    private Double databaseFreeDiskSpacePercentage;

    /// <summary>
    /// Database-Counter-Interval-Elapsed-Handler-Id
    /// </summary>
    private Int32 databaseCounterIntervalElapsedHandlerId;

    /// <summary>
    /// Performance-Counter-Interval-Elapsed-Handler-Id
    /// </summary>
    private Int32 performanceCounterIntervalElapsedHandlerId;

    /// <summary>
    /// Update-Service-Instance-Interval-Elapsed-Handler-Id
    /// </summary>
    private Int32 updateServiceInstanceIntervalElapsedHandlerId;

    #endregion


    ////////////////////////////////////////////////////////////////////////////
    #region Property

    /// <summary>
    /// Database-Name
    /// </summary>
    public String DataBaseName { get; private set; }

    /// <summary>
    /// Configured-Database-Available
    /// </summary>
    public Boolean IsConfiguredDataBaseAvailable { get; private set; }

    /// <summary>
    /// Active-Command-Ids
    /// </summary>
    private readonly List<String> activeCommandIds = new List<String>();

    /// <summary>
    /// Connection-Pool
    /// </summary>
    private readonly ConcurrentQueue<TConnection> connectionPool = new ConcurrentQueue<TConnection>();

    /// <summary>
    /// Database-Credential
    /// </summary>
    protected LoginCredentialData DataBaseCredential { get; set; }

    /// <summary>
    /// Is-Newly-Created-Database
    /// </summary>
    public Boolean IsNewCreatedDataBase { get; set; }

    #endregion


    ////////////////////////////////////////////////////////////////////////////
    #region Feature

    /// <summary>
    /// Rpc
    /// </summary>
    [InjectedService( RunLevel.Startup )]
    private IRpc rpc = default( IRpc );

    /// <summary>
    /// DataBase-Command-Collection
    /// </summary>
    [InjectedService( RunLevel.Startup )]
    private IDataBaseCommandCollection dataBaseCommandCollection = default( IDataBaseCommandCollection );

    /// <summary>
    /// Thread-Impersonation
    /// </summary>
    [InjectedService( RunLevel.Startup )]
    private IThreadImpersonation threadImpersonation = default( IThreadImpersonation );

    /// <summary>
    /// Notification
    /// </summary>
    [InjectedService( RunLevel.Startup )]
    private INotification notification = default( INotification );

    /// <summary>
    /// Program
    /// </summary>
    [InjectedService( RunLevel.Startup )]
    private IProgram program = default( IProgram );

    /// <summary>
    /// Application-Configuration
    /// </summary>
    [InjectedService( RunLevel.Load )]
    protected IApplicationConfiguration applicationConfiguration = default( IApplicationConfiguration );

    /// <summary>
    /// System-Health-Client
    /// </summary>
    [InjectedService( RunLevel.Load )]
    protected ISystemHealthClient systemHealthClient = default( ISystemHealthClient );

    /// <summary>
    /// Interval-Elapsed
    /// </summary>
    [InjectedService( RunLevel.Load )]
    private IIntervalElapsed intervalElapsed = default( IIntervalElapsed );

    /// <summary>
    /// Singleton
    /// </summary>
    [InjectedService( RunLevel.Load )]
    private ISingleton singleton = default( ISingleton );

    /// <summary>
    /// Build-Information
    /// </summary>
    [InjectedService( RunLevel.Load )]
    private IBuildInformation buildInformation = default( IBuildInformation );

    /// <summary>
    /// Current-Time
    /// </summary>
    [InjectedService( RunLevel.Load )]
    private ICurrentTime currentTime = default( ICurrentTime );

    #endregion


    ////////////////////////////////////////////////////////////////////////////
    #region Method

    /// <summary>
    /// Get-Schema-Version-Command-Text
    /// </summary>
    /// <param name="schemaId">Schema-Id</param>
    /// <param name="newSchemaVersion">New-Schema-Version</param>
    /// <param name="commandText">Command-Text</param>
    /// <returns>Command-Text</returns>
    public abstract String GetSchemaVersionCommandText( String schemaId, Int32 newSchemaVersion, String commandText );

    /// <summary>
    /// Validate-Database-Configuration
    /// </summary>
    /// <param name="dataBaseConfiguration">Data-Base-Configuration</param>
    protected abstract void ValidateDataBaseConfiguration( TDataBaseConfiguration dataBaseConfiguration );

    /// <summary>
    /// Create-Connection
    /// </summary>
    /// <param name="connectionString">Connection-String</param>
    /// <returns>Connection</returns>
    protected abstract TConnection CreateConnection( String connectionString );

    /// <summary>
    /// Apply-Database-Configuration
    /// </summary>
    /// <param name="connectionStringBuilder">Connection-String-Builder</param>
    /// <param name="dataBaseConfiguration">Data-Base-Configuration</param>
    protected abstract void ApplyDataBaseConfiguration( ref TConnectionStringBuilder connectionStringBuilder, TDataBaseConfiguration dataBaseConfiguration );

    /// <summary>
    /// Get-Database-Name
    /// </summary>
    /// <param name="connectionStringBuilder">Connection-String-Builder</param>
    /// <returns>Database-Name</returns>
    protected abstract String GetDataBaseName( TConnectionStringBuilder connectionStringBuilder );

    /// <summary>
    /// Set-Data-Base-Name
    /// </summary>
    /// <param name="connectionStringBuilder">Connection-String-Builder</param>
    /// <param name="dataBaseName">Data-Base-Name</param>
    protected abstract void SetDataBaseName( ref TConnectionStringBuilder connectionStringBuilder, String dataBaseName );

    /// <summary>
    /// Set-Default-Data-Base-Name
    /// </summary>
    /// <param name="connectionStringBuilder">Connection-String-Builder</param>
    protected abstract void SetDefaultDataBaseName( ref TConnectionStringBuilder connectionStringBuilder );

    /// <summary>
    /// Get-Database-Configuration-Service
    /// </summary>
    /// <param name="rpc">Rpc</param>
    /// <returns>Data-Base-Configuration</returns>
    protected abstract IBaseConfiguration<TDataBaseConfiguration> GetDataBaseConfigurationService( IRpc rpc );

    /// <summary>
    /// Handle-Error
    /// </summary>
    /// <param name="exception">Exception</param>
    protected abstract ErrorResult HandleError( Exception exception );

    /// <summary>
    /// Is-Critical-Exception
    /// </summary>
    /// <param name="exception">Exception</param>
    /// <param name="allowMissingDatabase">Allow-Missing-Database</param>
    /// <returns>Is-Critical-Exception</returns>
    protected abstract Boolean IsCriticalException( Exception exception, Boolean allowMissingDatabase );

    /// <summary>
    /// Update-Database-Counters
    /// </summary>
    /// <param name="databaseDataBytes">Database-Data-Bytes</param>
    /// <param name="databaseLogBytes">Database-Log-Bytes</param>
    /// <param name="databaseFreeDiskSpacePercentage">Database-Free-Disk-Space-Percentage</param>
    protected abstract void UpdateDatabaseCounters( out Int64 databaseDataBytes, out Int64 databaseLogBytes, out Double databaseFreeDiskSpacePercentage );

    /// <summary>
    /// Get-Connection-Info
    /// </summary>
    /// <param name="connectionString">Connection-String</param>
    /// <returns>Connection-Info</returns>
    protected abstract String GetConnectionInfo( String connectionString );

    /// <summary>
    /// Update-Service-Instance-Id
    /// </summary>
    /// <param name="serviceInstanceId">Service-Instance-Id</param>
    /// <param name="maxTimeDifferenceSeconds">Max-Time-Difference-Seconds</param>
    /// <param name="now">Now</param>
    /// <param name="productRelease">Product-Release</param>
    /// <param name="productStage">Product-Stage</param>
    /// <param name="productVersion">Product-Version</param>
    /// <param name="productBuildTime">Product-Build-Time</param>
    /// <returns>Success</returns>
    protected abstract bool UpdateServiceInstanceId( Guid serviceInstanceId, Int64 maxTimeDifferenceSeconds, DateTime now, String productRelease, String productStage, String productVersion, DateTime productBuildTime );

    /// <summary>
    /// Delete-Service-Instance-Id
    /// </summary>
    /// <param name="serviceInstanceId">Service-Instance-Id</param>
    protected abstract void DeleteServiceInstanceId( Guid serviceInstanceId );

    /// <summary>
    /// Reconnect
    /// </summary>
    /// <returns>Success</returns>
    public bool Reconnect()
    {
      // The loop makes up to 10 attempts, one second apart, because DefaultMaxConnectionAgeMinutes
      // is 10 and is used here as the count. Any exception, for example one rethrown by
      // testConfiguration for a critical error, ends the attempts at once with false.
      try
      {
        // Up to 10 times
        for ( int i = 0; i < DefaultMaxConnectionAgeMinutes; ++i )
        {
          // Test new configuration
          TConnectionStringBuilder connectionStringBuilder = new TConnectionStringBuilder() { ConnectionString = this.connectionString };
          // Forces the configured database name into the builder, because the stored connection
          // string may name the default database after a fallback in testConfiguration.
          this.SetDataBaseName( ref connectionStringBuilder, this.DataBaseName );
          // testConfiguration returns null after a failure that also started a shutdown. It
          // returns a builder for the default database when only the configured database is
          // unreachable, so the name check below rejects that case and another attempt follows.
          connectionStringBuilder = this.testConfiguration( connectionStringBuilder );

          // Same database name
          if ( ( connectionStringBuilder != null ) 
            && ( this.GetDataBaseName( connectionStringBuilder ).Equals( this.DataBaseName, StringComparison.OrdinalIgnoreCase ) ) )
          {
            // Close old pooled connections
            this.closeAllConnections();

            // Apply configuration
            this.connectionString = connectionStringBuilder.ConnectionString;

            // Success
            return true;
          }

          // Wait 1s
          Thread.Sleep( 1000 );
        }
      }
      catch 
      { 
        // Failed
        return false;
      }

      // Failed
      return false;
    }
    /// <summary>
    /// Execute-Command
    /// </summary>
    /// <param name="commandId">Command-Id</param>
    /// <param name="parameters">Parameters</param>
    public void ExecuteCommand( String commandId, Dictionary<String, Object> parameters = null )
    {
      // Command Execution and Load Balancing
      Int32 passCount = 0;
      // Each pass leases its own PoolConnection; the using block gives the connection back, or
      // drops it when ForceClose is set, before the next pass begins.
      while ( true )
      {
        // Pooled connection
        using ( PoolConnection poolConnection 
          = new PoolConnection( this.connectionPool
            , () => this.CreateConnection( this.connectionString )
            , this.applicationConfiguration.GetValue( "storages.maxConnectionAgeMinutes", DefaultMaxConnectionAgeMinutes ) ) )
        {
          // Connect
          this.openConnection( poolConnection.Connection );

          // Execute command
          this.executeCommand( commandId, parameters, poolConnection, out Boolean retry );

          // Done
          if ( !retry )
          {
            // Only a result without retry ends the loop normally; a retry with ForceClose returns early
            // from executeCommand so this using block disposes and drops the connection, and the
            // next pass takes another one from the pool or creates one.
            return;
          }

          // Limit passes on fresh connections
          if ( ++passCount > DefaultMaxConnectionAgeMinutes )
          {
            // passCount is only increased on a pass that asks for a retry. The eleventh such pass
            // makes it 11, which exceeds 10, so at most 11 leased connections are tried before
            // this exception.
            throw new StorageException( 0, "Command '" + commandId + "' failed after repeated reconnects" );
          }
        }
      }
    }

    /// <summary>
    /// Execute-Schema-Command
    /// </summary>
    /// <param name="commandId">Command-Id</param>
    /// <param name="parameters">Parameters</param>
    /// <param name="recordCommand">Record-Command</param>
    public void ExecuteSchemaCommand( String commandId, Dictionary<String, Object> parameters = null, Action<String> recordCommand = null )
    {
      // Load balancing
      using ( PoolConnection poolConnection 
        = new PoolConnection( this.connectionPool
          , () => this.CreateConnection( this.connectionString )
          , this.applicationConfiguration.GetValue( "storages.maxConnectionAgeMinutes", DefaultMaxConnectionAgeMinutes ) ) )
      {
        // Connect
        this.openConnection( poolConnection.Connection );

        // Create command
        TCommand command = ( TCommand )poolConnection.Connection.CreateCommand();
        // The command belongs to this one lease. The outer finally disposes it even when a
        // non-deadlock error is rethrown, and the using block then gives back the connection.
        try
        {
          // Setup timeout
          // ==> Must be very high because of mirror issues!
          command.CommandTimeout = this.applicationConfiguration.GetValue( "storages.schemaCommandTimeout", ( DefaultCommandTimeout * 8 ) );

          // Retry
          Boolean retry;
          // A SqlException with number 1205 (deadlock) repeats the whole schema command on the
          // same command object. The repeats have no upper count and no pause; every other
          // exception ends the loop.
          do
          {
            // The command id is added for the length of the attempt. A retry in another call can
            // then record it as a parallel command in its statistic, and the
            // updateSystemHealthDetails counters include it.
            try
            {
              // Lock
              lock ( this.activeCommandIds )
              {
                // Add command-id
                this.activeCommandIds.Add( commandId );
              }

              // Execute schema-command
              retry = false;

              // Execute command
              this.ExecuteCommand( this.dataBaseCommandCollection.PrepareCommand<TCommand>( commandId, command, parameters ), recordCommand, true );
            }
            catch ( System.Data.SqlClient.SqlException exception )
            {
              // Specific exception: 1205 = Deadlock
              if ( exception.Number == 1205 )
              {
                // Retry
                retry = true;
              }
              else
              {
                // Log
                this.LogError( "Error while executing command '" + commandId + "':" + Environment.NewLine
                  + JsonConvert.SerializeObject( exception, Formatting.Indented ) + Environment.NewLine
                  + "Command-Text:" + Environment.NewLine
                  + command.CommandText );
                // Rethrows the original SqlException unchanged. Unlike the other paths, schema
                // errors are not passed through HandleError and are not wrapped in a
                // StorageException.
                throw;
              }
            }
            finally
            {
              // Inc
              Interlocked.Increment( ref this.executedCommandCount );

              // Lock
              lock ( this.activeCommandIds )
              {
                // Remove command-id
                this.activeCommandIds.Remove( commandId );
              }
            }
          }
          while ( retry );
        }
        finally
        {
          // Cleanup
          command?.Dispose();
        }
      }
    }

    /// <summary>
    /// Query-Command
    /// </summary>
    /// <param name="commandId">Command-Id</param>
    /// <param name="parameters">Parameters</param>
    /// <param name="expectedTableCount">Expected-Table-Count (Default = 0 = Ignored)</param>
    /// <returns>Data-Set</returns>
    public DataSet QueryCommand( String commandId, Dictionary<String, Object> parameters = null, Int32 expectedTableCount = default( Int32 ) )
    {
      // Load balancing
      DataSet dataSet = null;
      // Counts only passes that end with a retry on a connection marked ForceClose. The limit of
      // 10 allows at most 11 connection leases, the same as in ExecuteCommand.
      Int32 passCount = 0;
      // queryCommand returns null with retry set when it gave up on its connection. In that case
      // the loop leases another one, and dataSet only holds a result after a pass without retry.
      while ( true )
      {
        // Pooled connection
        using (PoolConnection poolConnection
          = new PoolConnection( this.connectionPool
            , () => this.CreateConnection( this.connectionString )
            , this.applicationConfiguration.GetValue( "storages.maxConnectionAgeMinutes", DefaultMaxConnectionAgeMinutes ) ) )
        {
          // Connect
          this.openConnection( poolConnection.Connection );

          // Query command
          dataSet = this.queryCommand( commandId, parameters, poolConnection, expectedTableCount, out Boolean retry );

          // Done
          if ( !retry )
          {
            // Leaving the using block here puts the still-open connection back into the pool, if
            // it is not too old or broken.
            break;
          }

          // Limit passes on fresh connections
          if ( ++passCount > DefaultMaxConnectionAgeMinutes )
          {
            // Reached on the eleventh pass that asked for a fresh connection; the StorageException
            // replaces whatever error HandleError reported last.
            throw new StorageException( 0, "Command '" + commandId + "' failed after repeated reconnects" );
          }
        }
      }

      // Done
      return dataSet;
    }

    /// <summary>
    /// Query-Stream-Command
    /// </summary>
    /// <param name="commandId">Command-Id</param>
    /// <param name="parameters">Parameters</param>
    /// <returns>Data-Reader</returns>
    public IDataReader QueryStreamCommand( String commandId, Dictionary<String, Object> parameters = null )
    {
      // Prepare
      IDataReader dataReader = null;
      // The connection and command are created lazily inside the loop, so that after a forced
      // close both can be set back to null and built again on the next pass.
      PoolConnection poolConnection = null;
      // The same command object is kept across retries that do not force a close. It is only
      // rebuilt, with the then current timeoutFactor, after a forced close has reset it to null.
      TCommand command = default( TCommand );
      // Set by handleDatabaseCommandExecutionError; the loop repeats while it is true.
      Boolean retry = false;
      // Shared with handleDatabaseCommandExecutionError through ref, so the retry limit covers all
      // passes of this call together, including passes on new connections.
      Int32 retryCount = 0;
      // Doubled by the error handler when IncreaseTimeout is set. Example: with the default 28800
      // seconds, a factor of 2 gives 57600 seconds the next time the command is built.
      Int32 timeoutFactor = 1;
      // Counts, for each command id, how often it was active while this call retried; the debug
      // log at the end divides these counts by retryCount.
      Dictionary<String, Int32> actionCommandIdStatistic = new Dictionary<String, Int32>();

      // Statistic
      Stopwatch stopwatch = Stopwatch.StartNew();
      // The command collection decides for each id whether the start and end of this command are
      // logged at info level.
      Boolean logCommandPerformance = this.dataBaseCommandCollection.LogCommandPerformance( commandId );
      // Parameters are serialized with Newtonsoft.Json, so any parameter value that this library
      // cannot serialize throws here, before any database work.
      if ( logCommandPerformance )
      {
        // Log raw
        this.LogInfo( "Starting DB-Command execution"
          + Environment.NewLine + "Command-Id: " + commandId
          + Environment.NewLine + "Parameters: " + JsonConvert.SerializeObject( parameters, Formatting.Indented ) );
      }

      // Execute
      do
      {
        // Connect
        if ( poolConnection == null )
        {
          // Takes a pooled connection if the queue has one; otherwise it creates a new one from
          // the current connection string.
          poolConnection = new PoolConnection( this.connectionPool
            , () => this.CreateConnection( this.connectionString )
            , this.applicationConfiguration.GetValue( "storages.maxConnectionAgeMinutes", DefaultMaxConnectionAgeMinutes ) );
          // A connection taken from the pool is normally still open, and openConnection then does
          // nothing; only closed connections are opened again.
          this.openConnection( poolConnection.Connection );
        }

        // Prepare command
        if ( command == null )
        {
          // Command
          command = ( TCommand )poolConnection.Connection.CreateCommand();
          // PrepareCommand fills the command text and parameters for the given id into the new
          // command.
          this.dataBaseCommandCollection.PrepareCommand<TCommand>( commandId, command, parameters );
          // The configured timeout, 28800 seconds (8 hours) by default, is multiplied by the
          // current factor; the product is the CommandTimeout, which is given in seconds.
          command.CommandTimeout = this.applicationConfiguration.GetValue( "storages.commandTimeout", DefaultCommandTimeout ) * timeoutFactor;

          // Check
          if ( String.IsNullOrEmpty( command.CommandText ) )
          {
            // The error is logged before the throw; this throw happens outside the try below, so
            // the command and the leased connection are not disposed here.
            this.LogError( "No SQL statements for '" + commandId + "'" );
            // An empty command text means the command collection produced no statement for this
            // id, so nothing is sent to the server.
            throw new ArgumentException( "No SQL statements for '" + commandId + "'" );
          }
        }

        // Execute
        try
        {
          // Lock
          lock ( this.activeCommandIds )
          {
            // Add command-id
            this.activeCommandIds.Add( commandId );
          }

          // Execute
          retry = false;
          // With CommandBehavior.CloseConnection, closing the returned reader also closes the
          // connection. The reader, the command and the lease are handed to DataStreamReader
          // below, not disposed here.
          dataReader = command.ExecuteReader( CommandBehavior.CloseConnection );

          // Statistic
          stopwatch.Stop();
          // The stopwatch is stopped only on success, so the elapsed time in the retry log
          // includes all waits and failed attempts.
          if ( logCommandPerformance )
          {
            // The elapsed time covers the whole call, from before the first attempt to the point
            // where the reader is returned.
            this.LogInfo( $"DB-Command {commandId} finished after {stopwatch.Elapsed}" );
          }
        }
        catch ( Exception exception ) 
        {
          // Handle error
          try
          {
            // The handler may set retry, double timeoutFactor, mark ForceClose or throw a
            // StorageException. If it throws, the inner catch below disposes the command and the
            // lease before the exception goes on to the caller.
            this.handleDatabaseCommandExecutionError( commandId, parameters, poolConnection, command, actionCommandIdStatistic, exception, ref retryCount, ref retry, ref timeoutFactor );
          } 
          catch
          {
            // Cleanup
            command.Dispose();
            // Disposing the lease after a failure puts the connection back into the pool if it is
            // still open, young enough and not marked ForceClose; otherwise it is closed.
            poolConnection.Dispose();

            // Throw exception
            throw;
          }
        }
        finally
        {
          // Inc
          Interlocked.Increment( ref this.executedCommandCount );

          // Lock
          lock ( this.activeCommandIds )
          {
            // Remove command-id
            this.activeCommandIds.Remove( commandId );
          }
        }

        // Force close?
        if ( retry && poolConnection.ForceClose )
        {
          // Cleanup
          command.Dispose();
          // The lease has ForceClose set, so Dispose closes and drops this connection instead of
          // putting it back into the pool.
          poolConnection.Dispose();
          // Resetting the command makes the next pass build a new command on the new connection,
          // with the current timeoutFactor.
          command = default( TCommand );
          // A null lease makes the next pass take another connection from the pool or create a new
          // one.
          poolConnection = null;
        }
      }
      while ( retry );

      // Statistic
      if ( retryCount > 0 )
      {
        // Log
        this.LogDebug( "Command '" + commandId + "' failed " + ( retryCount == 1 ? "one time" : retryCount + " times" ) + " " + $"and took {stopwatch.Elapsed.TotalSeconds} seconds because of deadlock situations:" + Environment.NewLine
          + "Statistic of parallel commands/loop: " + Environment.NewLine
          + "- " + String.Join( Environment.NewLine + "- ", actionCommandIdStatistic.Where( kvp => ( !kvp.Key.Equals( commandId ) || ( kvp.Value > 1 ) ) ).Select( kvp => $"{kvp.Key}: {( kvp.Value - ( kvp.Key.Equals( commandId ) ? 1 : 0 ) ) / retryCount}" ) ) + Environment.NewLine
          + "SQL-Command: " + Environment.NewLine
          + command.CommandText );
      }

      // Return
      return new DataStreamReader( poolConnection, command, dataReader );
    }

    /// <summary>
    /// Execute-Command
    /// </summary>
    /// <param name="command">Command</param>
    /// <param name="recordCommand">Record-Command</param>
    /// <param name="repeatOnSuccessResult">Repeat-On-Success</param>
    protected virtual void ExecuteCommand( IDbCommand command, Action<String> recordCommand, Boolean repeatOnSuccessResult )
    {
      // Record
      recordCommand?.Invoke( command.CommandText );

      // Repeat
      if ( repeatOnSuccessResult )
      {
        // Repeats the command while the first column of its first row converts to true. Example: a
        // script that returns 1 runs again; one that returns 0, NULL or no row stops. The loop has
        // no upper count.
        while ( true )
        {
          // Execute
          using ( IDataReader reader = command.ExecuteReader() )
          {
            // An exception while reading the result or converting it with Convert.ToBoolean counts
            // as success and ends the method; exceptions from ExecuteReader itself are outside
            // this try and reach the caller.
            try
            {
              // Read Result
              if ( !reader.Read()
                || ( reader.FieldCount == 0 ) 
                || ( reader[ 0 ] == null ) 
                || ( reader[ 0 ] == DBNull.Value )
                || ( Convert.ToBoolean( reader[ 0 ] ) == false ) )
              {
                // Success
                break;
              }

              // Log
              this.LogDebug( "Repeating successful executed command ..." );
            }
            catch 
            { 
              // Success
              return;
            }
          }
        }
      }

      // Single execution
      else
      {
        // Execute
        command.ExecuteNonQuery();
      }
    }

    /// <summary>
    /// Instantiate
    /// </summary>
    protected override void Instantiate()
    {
      // Base
      base.Instantiate();

      // Register interval-elapsed handler
      this.databaseCounterIntervalElapsedHandlerId = this.intervalElapsed.RegisterIntervalElapsedHandler( 60, this.updateDatabaseCounters );
      // The two handlers are registered with intervals of 60 and 5, and the returned ids are kept
      // so that Shutdown can unregister both.
      this.performanceCounterIntervalElapsedHandlerId = this.intervalElapsed.RegisterIntervalElapsedHandler( 5, this.updateSystemHealthDetails );
    }

    /// <summary>
    /// Startup
    /// </summary>
    protected override void Startup()
    {
      // Base
      base.Startup();

      // Waiting
      this.systemHealthClient.SetComponentHealthMessage( HealthStates.Ok, LanguageStringExtension.ToLanguageString( 10201 ) );

      // Base-Configuration-Service
      IBaseConfiguration<TDataBaseConfiguration> dataBaseConfigurationService = this.GetDataBaseConfigurationService( this.rpc );

      // Register notification
      this.notification.RegisterNotifyHandler<Object>( dataBaseConfigurationService.NotifyBaseConfigurationChangedMessage, message => { this.program.InitiateShutdown(); } );

      // Precheck Database configuration first
      TDataBaseConfiguration dataBaseConfiguration = null;
      // Reading BaseConfiguration may throw. The exception is only written at debug level, and the
      // null check below turns it into a startup failure.
      try
      {
        // Wait for configuration
        dataBaseConfiguration = dataBaseConfigurationService.BaseConfiguration;
      }
      catch ( Exception exception )
      {
        // Debug log
        this.LogDebug( exception.ToString() );
      }

      // Valdiate
      if ( dataBaseConfiguration == null )
      {
        // Error
        this.systemHealthClient.SetComponentHealthMessage( HealthStates.Error, LanguageStringExtension.ToLanguageString( 10202 ) );

        // Error
        throw new Exception( "no database configuration available!" );
      }

      // Validate connection
      this.systemHealthClient.SetComponentHealthMessage( HealthStates.Ok, LanguageStringExtension.ToLanguageString( 10203 ) );
      // A new builder starts empty. ApplyDataBaseConfiguration, which receives it by ref, fills in
      // the server settings, credentials and database name from the configuration.
      TConnectionStringBuilder connectionStringBuilder = new TConnectionStringBuilder();
      // Validation runs before anything is applied, so an invalid configuration leaves
      // DataBaseName unset; any exception is logged, reported to health and rethrown, which ends
      // Startup.
      try
      {
        // Empty query to check database
        this.ValidateDataBaseConfiguration( dataBaseConfiguration );

        // Apply
        this.DataBaseName = dataBaseConfiguration.DataBaseName;
        // The subclass may replace the builder instance itself, because the builder is passed by
        // ref.
        this.ApplyDataBaseConfiguration( ref connectionStringBuilder, dataBaseConfiguration );
      }
      catch ( Exception exception )
      {
        // Error
        this.LogError( "Error while validating or applying database configuration: " + exception.Message );
        // The health message receives the exception text as its argument.
        this.systemHealthClient.SetComponentHealthMessage( HealthStates.Error, LanguageStringExtension.ToLanguageString( 10204, exception.Message ) );

        // Error
        throw;
      }

      // Validate connection
      connectionStringBuilder = this.testConfiguration( connectionStringBuilder );
      // testConfiguration returns null only after it has started a shutdown; connectionString then
      // stays as it was, and startup goes on to the instance-id update.
      if ( connectionStringBuilder != null )
      {
        // ConnectionString
        this.connectionString = connectionStringBuilder.ConnectionString;
      }

      // Update service-instance-id
      this.updateServiceInstanceId( DateTime.MinValue, DateTime.MaxValue );

      // Close down pooled connections
      this.closeAllConnections();
    }

    /// <summary>
    /// Activate
    /// </summary>
    protected override void Activate()
    {
      // Base
      base.Activate();

      // Update service-instance-id
      this.updateServiceInstanceIntervalElapsedHandlerId = this.intervalElapsed.RegisterIntervalElapsedHandler( DefaultMaxConnectionAgeMinutes, this.updateServiceInstanceId );

      // Broadcast
      this.notification.BroadcastNotify( "welvanix.storageReady", this.DataBaseName );
    }

    /// <summary>
    /// Shutdown
    /// </summary>
    protected override void Shutdown()
    {
      // Unregister interval-elapsed handler
      this.intervalElapsed.UnregisterIntervalElapsedHandler( this.databaseCounterIntervalElapsedHandlerId );
      // All three handler ids are unregistered first, so no counter or instance update runs while
      // the instance id is deleted and the connections are closed.
      this.intervalElapsed.UnregisterIntervalElapsedHandler( this.performanceCounterIntervalElapsedHandlerId );
      // This id is set in Activate. If Activate never ran, the field still holds its default value
      // of zero.
      this.intervalElapsed.UnregisterIntervalElapsedHandler( this.updateServiceInstanceIntervalElapsedHandlerId );

      // Remove service-instance-id
      this.DeleteServiceInstanceId( this.singleton.GetSingletonId( "welvanix.serviceInstance" ) );

      // Base
      base.Shutdown();

      // Close connections
      this.closeAllConnections();
    }

    /// <summary>
    /// Execute-Command
    /// </summary>
    /// <param name="commandId">Command-Id</param>
    /// <param name="parameters">Parameters</param>
    /// <param name="poolConnection">Pool-Connection</param>
    /// <param name="retry">Retry</param>
    private void executeCommand( String commandId, Dictionary<String, Object> parameters, PoolConnection poolConnection, out Boolean retry )
    {
      // Create command
      TCommand command = ( TCommand )poolConnection.Connection.CreateCommand();
      // The command is disposed in the outer finally on every path, including the early return
      // after a forced close and any throw by the error handler.
      try
      {
        // Statistic
        retry = false;
        // Looked up once per call, not once per retry, so the start entry is logged only once even
        // when attempts repeat.
        Boolean logCommandPerformance = this.dataBaseCommandCollection.LogCommandPerformance( commandId );
        // The start entry is written before the first attempt; the matching end entry is written
        // only when an attempt succeeds.
        if ( logCommandPerformance )
        {
          // Log raw
          this.LogInfo( "Starting DB-Command execution"
            + Environment.NewLine + "Command-Id: " + commandId
            + Environment.NewLine + "Parameters: " + JsonConvert.SerializeObject( parameters, Formatting.Indented ) );
        }
        // retryCount and timeoutFactor start again for each connection lease. Each pass of
        // ExecuteCommand on a new connection can therefore retry up to its own limit.
        Int32 retryCount = 0;
        // Starts at 1, so the first attempt uses the configured timeout unchanged.
        Int32 timeoutFactor = 1;
        // Filled only by the Retry branch of the error handler and read only by the debug log
        // below.
        Dictionary<String, Int32> actionCommandIdStatistic = new Dictionary<String, Int32>();
        // Measures the whole call, including the pauses between retries, because it is stopped
        // only after a successful attempt.
        Stopwatch stopwatch = new Stopwatch();
        // Started before the first attempt, so the time for preparing and executing each attempt
        // is included.
        stopwatch.Start();

        // Retry
        do
        {
          // Setup timeout
          // ==> Must be very high because of mirror issues!
          command.CommandTimeout = this.applicationConfiguration.GetValue( "storages.commandTimeout", DefaultCommandTimeout ) * timeoutFactor;

          // PrepareCommand runs again on every attempt, so the parameters are set up again on the
          // same command object before each execution.
          try
          {
            // Lock
            lock ( this.activeCommandIds )
            {
              // Add command-id
              this.activeCommandIds.Add( commandId );
            }

            // Execute
            retry = false;

            // Execute command
            this.ExecuteCommand( this.dataBaseCommandCollection.PrepareCommand<TCommand>( commandId, command, parameters ), null, false );

            // Statistic
            stopwatch.Stop();
            // Reached only when an attempt succeeds, since any failure in execution jumps to the
            // catch block first.
            if ( logCommandPerformance )
            {
              // Stopwatch.Elapsed is a TimeSpan, so the duration is logged in
              // hours:minutes:seconds form.
              this.LogInfo( $"DB-Command {commandId} finished after {stopwatch.Elapsed}" );
            }
          }
          catch ( Exception exception )
          {
            // Handle error
            this.handleDatabaseCommandExecutionError( commandId, parameters, poolConnection, command, actionCommandIdStatistic, exception, ref retryCount, ref retry, ref timeoutFactor );

            // Force close?
            if ( retry && poolConnection.ForceClose )
            {
              // Done
              return;
            }
          }
          finally
          {
            // Inc
            Interlocked.Increment( ref this.executedCommandCount );

            // Lock
            lock ( this.activeCommandIds )
            {
              // Remove command-id
              this.activeCommandIds.Remove( commandId );
            }
          }
        }
        while ( retry );

        // Statistic
        if ( retryCount > 0 )
        {
          // Log
          this.LogDebug( "Command '" + commandId + "' failed " + ( retryCount == 1 ? "one time" : retryCount + " times" ) + " " + $"and took {stopwatch.Elapsed.TotalSeconds} seconds because of deadlock situations:" + Environment.NewLine
            + "Statistic of parallel commands/loop: " + Environment.NewLine
            + "- " + String.Join( Environment.NewLine + "- ", actionCommandIdStatistic.Where( kvp => ( !kvp.Key.Equals( commandId ) || ( kvp.Value > 1 ) ) ).Select( kvp => $"{kvp.Key}: {( kvp.Value - ( kvp.Key.Equals( commandId ) ? 1 : 0 ) ) / retryCount}" ) ) + Environment.NewLine
            + "SQL-Command: " + Environment.NewLine
            + command.CommandText );
        }
      }
      finally
      {
        // Cleanup
        command?.Dispose();
      }
    }

    /// <summary>
    /// Query-Command
    /// </summary>
    /// <param name="commandId">Command-Id</param>
    /// <param name="parameters">Parameters</param>
    /// <param name="poolConnection">Pool-Connection</param>
    /// <param name="expectedTableCount">Expected-Table-Count</param>
    /// <param name="retry">Retry</param>
    /// <returns>Data-Set</returns>
    private DataSet queryCommand( String commandId, Dictionary<String, Object> parameters, PoolConnection poolConnection, Int32 expectedTableCount, out Boolean retry )
    {
      // Create command
      TCommand command = ( TCommand )poolConnection.Connection.CreateCommand();
      // The command and the data adapter are created once per lease. Each retry reuses them, with
      // a new timeout and a new DataSet for each attempt.
      try
      {
        // Data-Adapter
        using ( TDataAdapter dataAdapter = new TDataAdapter() )
        {
          // Datasource-Command
          dataAdapter.SelectCommand = ( System.Data.Common.DbCommand )this.dataBaseCommandCollection.PrepareCommand<TCommand>( commandId, command, parameters );

          // Normal execution
          retry = false;

          // Statistic
          Boolean logCommandPerformance = this.dataBaseCommandCollection.LogCommandPerformance( commandId );
          // The start entry is logged once per lease, before the first Fill.
          if ( logCommandPerformance )
          {
            // Log raw
            this.LogInfo( "Starting DB-Command execution"
              + Environment.NewLine + "Command-Id: " + commandId
              + Environment.NewLine + "Parameters: " + JsonConvert.SerializeObject( parameters, Formatting.Indented ) );
          }
          // Captured by the FillError handler below, which stores the first fill error here
          // instead of letting Fill throw it.
          Exception exception = null;

          // Dataset
          DataSet dataSet = new DataSet();

          // # of retries
          Int32 retryCount = 0;
          // The timeout is recalculated at the top of each attempt from this factor; example: a
          // factor of 4 with the default 28800 gives 115200 seconds.
          Int32 timeoutFactor = 1;

          // Check
          if ( String.IsNullOrEmpty( dataAdapter.SelectCommand.CommandText ) )
          {
            // This check runs after PrepareCommand, so an id without statements fails before any
            // Fill is tried.
            this.LogError( "No SQL statements for '" + commandId + "'" );
            // This is thrown inside the outer try but outside the retry loop, so it reaches the
            // caller without going through HandleError; the finally still disposes the command.
            throw new ArgumentException( "No SQL statements for '" + commandId + "'" );
          }
          // The handler is attached once and stays attached for every retry on this adapter.
          dataAdapter.FillError += ( s, e ) =>
          {
            // Cache exception and prevent a throw within the dataAdapter Fill-command.
            exception = e.Errors;
            // Continue = false stops the fill at the first error. Fill then returns normally, and
            // the stored exception is thrown right afterwards into the catch below.
            e.Continue = false;
          };

          // Records which command ids were active on each retry, for the debug summary after the
          // loop.
          Dictionary<String, Int32> actionCommandIdStatistic = new Dictionary<String, Int32>();
          // Measures the total time from the first attempt to success, including the random pauses
          // between retries.
          Stopwatch stopwatch = new Stopwatch();
          // Started after the adapter setup, so building the command is not part of the measured
          // time.
          stopwatch.Start();

          // Retry
          do
          {
            // Setup timeout
            // ==> Must be very high because of mirror issues!
            command.CommandTimeout = this.applicationConfiguration.GetValue( "storages.commandTimeout", DefaultCommandTimeout ) * timeoutFactor;

            // Adding and removing the id brackets each attempt, so the health counters show it
            // only while an attempt is running.
            try
            {
              // Lock
              lock ( this.activeCommandIds )
              {
                // Add command-id
                this.activeCommandIds.Add( commandId );
              }

              // Execute
              retry = false;
              // Cleared before each attempt, so an error stored by a failed earlier fill cannot be
              // thrown again after a successful one.
              exception = null;
              // A new DataSet per attempt, so a partial fill from a failed attempt
              // does not remain in it.
              dataSet = new DataSet();
              // Fill opens nothing itself, because the connection is already open; it adds one
              // DataTable to the set for each result set the command returns.
              dataAdapter.Fill( dataSet );
              // Set only by the FillError handler during this Fill, which has just returned.
              if ( exception != null )
              {
                // This throw lands in the catch just below, so fill errors go through the same
                // HandleError decision as errors thrown by Fill itself.
                throw exception;
              }

              // Statistic
              stopwatch.Stop();
              // The end entry appears only for the attempt that succeeded.
              if ( logCommandPerformance )
              {
                // The elapsed time includes every failed attempt and pause before this one.
                this.LogInfo( $"DB-Command {commandId} finished after {stopwatch.Elapsed}" );
              }
            }
            catch ( Exception exception2 )
            {
              // Handle error
              if ( this.applicationConfiguration.GetValue( "storages.database.logAllQueryErrors", false ) )
              {
                // This optional log is written before HandleError runs, so the error may also
                // appear a second time in full if the result includes Log.
                this.LogError( "Error while executing command " + commandId + ": " + exception2.Message );
              }
              // May throw a StorageException; that leaves the loop, and the finally blocks still
              // run before the exception reaches QueryCommand.
              this.handleDatabaseCommandExecutionError( commandId, parameters, poolConnection, command, actionCommandIdStatistic, exception2, ref retryCount, ref retry, ref timeoutFactor );

              // Force close?
              if ( retry && poolConnection.ForceClose )
              {
                // Done
                return null;
              }
            }
            finally
            {
              // Inc
              Interlocked.Increment( ref this.executedCommandCount );

              // Lock
              lock ( this.activeCommandIds )
              {
                // Remove command-id
                this.activeCommandIds.Remove( commandId );
              }
            }
          } while ( retry );

          // Statistic
          if ( retryCount > 0 )
          {
            // Log
            this.LogDebug( "Command '" + commandId + "' failed " + ( retryCount == 1 ? "one time" : retryCount + " times" ) + " " + $"and took {stopwatch.Elapsed.TotalSeconds} seconds because of deadlock situations:" + Environment.NewLine
              + "Statistic of parallel commands/loop: " + Environment.NewLine
              + "- " + String.Join( Environment.NewLine + "- ", actionCommandIdStatistic.Where( kvp => ( !kvp.Key.Equals( commandId ) || ( kvp.Value > 1 ) ) ).Select( kvp => $"{kvp.Key}: {( kvp.Value - ( kvp.Key.Equals( commandId ) ? 1 : 0 ) ) / retryCount}" ) ) + Environment.NewLine
              + "SQL-Command: " + Environment.NewLine
              + command.CommandText );
          }

          // Table-Count
          if ( expectedTableCount > 0 )
          {
            // Only a positive expected count is checked; the default of 0 turns the check off. A
            // mismatch is logged as a warning, and the DataSet is still returned.
            if ( expectedTableCount != dataSet.Tables.Count )
            {
              // Error
              this.LogWarning( $"Command {commandId} executed with unexpected count of result tables: expected = {expectedTableCount}, result = {dataSet.Tables.Count}" );
            }
          }

          // Log-Result
          if ( ( ( expectedTableCount > 0 ) && ( expectedTableCount != dataSet.Tables.Count ) )
            || this.dataBaseCommandCollection.LogCommandResults( commandId ) )
          {
            // Build log-text
            StringBuilder logText = new StringBuilder();

            // Parameters
            logText.AppendLine( "Parameters:" );
            // A null parameter dictionary leaves only the heading line in the log text.
            if ( parameters != null )
            {
              // Each value is serialized on its own, so the key order follows the dictionary's
              // enumeration order.
              foreach ( KeyValuePair<String, Object> parameter in parameters )
              {
                // Each parameter value is written as compact JSON after its key.
                logText.AppendLine( parameter.Key + " = " + JsonConvert.SerializeObject( parameter.Value ) );
              }
            }

            // Tables
            logText.AppendLine();
            // All tables of the DataSet are listed, even when the log was triggered only by a
            // wrong table count.
            logText.AppendLine( "Results:" );
            // Each table gets a header line with its name and its column and row counts, then a
            // line of column names, then one line per row.
            foreach ( DataTable dataTable in dataSet.Tables )
            {
              // Table-Name
              logText.AppendLine( $"---- {dataTable.TableName}: {dataTable.Columns.Count} column(s), {dataTable.Rows.Count} row(s) ---------------" );

              // Column-Headers
              foreach ( DataColumn dataColumn in dataTable.Columns )
              {
                // Each column name is followed by its .NET type in parentheses and a semicolon.
                logText.Append( $"{dataColumn.ColumnName} ({dataColumn.DataType});" );
              }
              // Ends the column-header line before the first row line.
              logText.AppendLine();

              // Rows
              foreach ( DataRow dataRow in dataTable.Rows )
              {
                // Colums
                foreach ( Object column in dataRow.ItemArray )
                {
                  // StringBuilder.Append(Object) uses ToString, so a DBNull field appears as an
                  // empty value between the semicolons.
                  logText.Append( column );
                  // Every value, the last in the row included, is followed by a semicolon.
                  logText.Append( ";" );
                }
                // One line per row.
                logText.AppendLine();
              }
            }

            // Log
            this.LogInfo( $"Command '{commandId}' executed.{Environment.NewLine}{logText}" );
          }

          // Done
          return dataSet;
        }
      }
      finally
      {
        // Cleanup
        command?.Dispose();
      }
    }

    /// <summary>
    /// Handle-Database-Command-Execution-Error
    /// </summary>
    /// <param name="commandId">Command-Id</param>
    /// <param name="parameters">Parameters</param>
    /// <param name="poolConnection">Pool-Connection</param>
    /// <param name="command">Command</param>
    /// <param name="actionCommandIdStatistic">Action-Command-Id-Statistic</param>
    /// <param name="exception">Exception</param>
    /// <param name="retryCount">Retry-Count</param>
    /// <param name="retry">Retry</param>
    /// <param name="timeoutFactor">Timeout-Factor</param>
    private void handleDatabaseCommandExecutionError( String commandId, Dictionary<String, Object> parameters, PoolConnection poolConnection, TCommand command, Dictionary<String, Int32> actionCommandIdStatistic, Exception exception, ref Int32 retryCount, ref Boolean retry, ref Int32 timeoutFactor )
    {
      // Handle error
      ErrorResult errorResult = this.HandleError( exception );

      // Log
      if ( errorResult.HasFlag( ErrorResult.Log ) )
      {
        // The exception itself is serialized with Newtonsoft.Json, so its public properties appear
        // in indented form together with the command text and the parameters.
        this.LogError(
            "Error while executing command '" + commandId + "':" + Environment.NewLine
            + JsonConvert.SerializeObject( exception, Formatting.Indented ) + Environment.NewLine
            + "Command-Text:" + Environment.NewLine
            + command.CommandText + Environment.NewLine
            + "Parameters:" + Environment.NewLine
            + JsonConvert.SerializeObject( parameters, Formatting.Indented ) );
      }

      // Close connection
      if ( errorResult.HasFlag( ErrorResult.CloseConnection ) )
      {
        // Only marks the lease. The callers check ForceClose together with retry, and
        // PoolConnection.Dispose then closes the connection.
        poolConnection.ForceClose = true;
      }

      // Shutdown
      if ( errorResult.HasFlag( ErrorResult.Shutdown ) )
      {
        // Health
        this.systemHealthClient.SetComponentHealthMessage( HealthStates.Error, LanguageStringExtension.ToLanguageString( 10216 ) );

        // Shutdown
        this.program.InitiateShutdown();
      }

      // Throw
      if ( errorResult.HasFlag( ErrorResult.Throw ) )
      {
        // Build exception
        if ( exception is System.Data.SqlClient.SqlException sqlException )
        {
          // A SqlException is wrapped by the StorageException constructor that takes it; every
          // other exception only passes its message with code 0.
          throw new StorageException( sqlException );
        }

        // Throw generic storage exception
        throw new StorageException( 0, exception.Message );
      }

      // Increase timeout
      if ( errorResult.HasFlag( ErrorResult.IncreaseTimeout ) )
      {
        // Factor
        timeoutFactor = timeoutFactor * 2;
      }

      // Retry
      if ( errorResult.HasFlag( ErrorResult.Retry ) )
      {
        // Parallel-Action-Statistic
        lock ( this.activeCommandIds )
        {
          // activeCommandIds still holds this command's own id, because the finally that removes
          // it runs after this handler. The debug log therefore subtracts 1 from the count of its
          // own id.
          foreach ( String actionCommandId in this.activeCommandIds )
          {
            // The first sighting of an id creates its entry with a count of 1.
            if ( !actionCommandIdStatistic.ContainsKey( actionCommandId ) )
            {
              // Counted once for each retry in which the id was active, so a count equal to
              // retryCount means it was active at every retry.
              actionCommandIdStatistic.Add( actionCommandId, 1 );
            }
            else
            {
              // Ids that appear several times in the list, because the same command runs more than
              // once in parallel, are counted once per entry.
              actionCommandIdStatistic[ actionCommandId ]++;
            }
          }
        }

        // Retry-Count
        ++retryCount;
        // Waits 500 ms plus the remainder of the tick count divided by 1000, so between 500 and
        // 1499 ms. Parallel callers that failed together then tend to retry at different times.
        Thread.Sleep( 500 + ( Math.Abs( Environment.TickCount ) % 1000 ) ); // Wait half second + random 0-1 seconds

        // Max-Retry-Count (10 continous retries / minute should be enough to read an overloaded amount of commands in the standard database timeout of 30 seconds and/or very large transactions >= 10 minutes = 600 seconds)
        retry = retryCount <= DefaultMaxConnectionAgeMinutes;
        // retryCount is increased before the check, so retries 1 to 10 go on, and the 11th failure
        // that asks for a retry reaches this throw.
        if ( !retry )
        {
          // Ends with the same wrapping as the Throw branch, so the caller sees a StorageException
          // whether the failure was given up on or rejected at once.
          throw ( exception is System.Data.SqlClient.SqlException retrySqlException ) ? new StorageException( retrySqlException ) : new StorageException( 0, exception.Message );
        }
      }
    }

    /// <summary>
    /// Update-Database-Counters
    /// </summary>
    /// <param name="lastIntervalTime">Last-Interval-Time</param>
    /// <param name="now">Now</param>
    private void updateDatabaseCounters( DateTime lastIntervalTime, DateTime now )
    {
      // Check
      this.UpdateDatabaseCounters( out this.databaseDataBytes, out this.databaseLogBytes, out this.databaseFreeDiskSpacePercentage );

      // Broadcast
      this.notification.BroadcastNotify( "welvanix.storageReady", this.DataBaseName );
    }

    /// <summary>
    /// Update-System-Health
    /// </summary>
    /// <param name="lastIntervalTime">Last-Interval-Time</param>
    /// <param name="now">Now</param>
    private void updateSystemHealthDetails( DateTime lastIntervalTime, DateTime now )
    {
      // Interval
      TimeSpan interval = now.Subtract( lastIntervalTime );
      // A zero or negative interval would give a division by zero or a wrong rate below, so the
      // update is skipped and lastExecutedCommandCount keeps its value.
      if ( interval.TotalSeconds <= 0 )
      {
        // No counters
        return;
      }

      // Counter
      Int64 executedCommandCount = Interlocked.Read( ref this.executedCommandCount );
      // Holds numeric detail keys, each mapped to the value computed below, and is handed to
      // SetComponentHealthDetails unchanged. This entry holds the subclass's connection info built
      // from the current connection string.
      Dictionary<Int32, Object> detailsData = new Dictionary<Int32, Object>
      {
        {
          207,
          GetConnectionInfo( this.connectionString )
        }
      };
      // Set only when data bytes and a free-space percentage of at least zero are available;
      // otherwise the health goes back to Ok.
      Boolean databaseSizeError = false;
      // Leads to the same warning health state as databaseSizeError; the two flags only differ in
      // their threshold.
      Boolean databaseSizeWarning = false;

      // Command counters
      lock ( this.activeCommandIds )
      {
        // The sum of idle pooled connections and running attempts; the count of running attempts
        // is read under the same lock that protects the list.
        detailsData[ 200 ] = this.connectionPool.Count + this.activeCommandIds.Count;
        // The total number of attempts since start, since each try's finally adds one, including
        // failed and retried attempts.
        detailsData[ 201 ] = executedCommandCount;
        // The number of attempts in progress at the moment of this update.
        detailsData[ 202 ] = this.activeCommandIds.Count;
        // The rate of attempts per second since the last update, rounded. Example: the counter
        // rose from 1000 to 1300 over 5 seconds, so (1300 - 1000) / 5 = 60.
        detailsData[ 203 ] = Convert.ToInt32( Math.Round( (Double)( executedCommandCount - this.lastExecutedCommandCount ) / interval.TotalSeconds ) );
      }

      // Database counters
      if ( this.databaseDataBytes > 0 )
      {
        // Data and log sizes come from the last run of the 60-interval handler, so they can be
        // older than the 5-interval snapshot itself.
        detailsData[ 204 ] = this.databaseDataBytes;
        // Reported together with the data size, and only when the data size is above zero.
        detailsData[ 205 ] = this.databaseLogBytes;

        // Disk-Space
        if ( this.databaseFreeDiskSpacePercentage >= 0 )
        {
          // Value
          detailsData[ 206 ] = this.databaseFreeDiskSpacePercentage;

          // Check
          Double databaseFreeDiskSpacePercentageError = this.applicationConfiguration.GetValue( "storages.minFreeDiskSpacePercentage.error", 5d, 1d, 20d );
          // The warning threshold, 10 by default, is read with the error threshold and that
          // threshold plus 20 as its two extra arguments, so its allowed range depends on the
          // error value.
          Double databaseFreeDiskSpacePercentageWarning = this.applicationConfiguration.GetValue( "storages.minFreeDiskSpacePercentage.warning", 10d, databaseFreeDiskSpacePercentageError, databaseFreeDiskSpacePercentageError + 20d );
          // A free-space percentage below the error threshold, for example 4 against the default
          // 5, sets the error flag.
          databaseSizeError = this.databaseFreeDiskSpacePercentage < databaseFreeDiskSpacePercentageError;
          // A free-space percentage below the warning threshold, for example 8 against the default
          // 10, sets the warning flag.
          databaseSizeWarning = this.databaseFreeDiskSpacePercentage < databaseFreeDiskSpacePercentageWarning;
        }
      }

      // Reset health
      if ( databaseSizeError || databaseSizeWarning )
      {
        // Both flags report a warning, with the free-space percentage as the message argument; no
        // error state is set here.
        this.systemHealthClient.SetComponentHealthMessage( HealthStates.Warning, LanguageStringExtension.ToLanguageString( 10217, this.databaseFreeDiskSpacePercentage ) );
      }
      else
      {
        // An Ok message is set again on every update without a disk-space problem, which also
        // replaces a warning from an earlier update.
        this.systemHealthClient.SetComponentHealthMessage( HealthStates.Ok, LanguageStringExtension.ToLanguageString( 10205 ) );
      }

      // Update counter
      this.systemHealthClient.SetComponentHealthDetails( detailsData );
      // Stored only after a successful update, so the next rate covers the time since this
      // snapshot.
      this.lastExecutedCommandCount = executedCommandCount;
    }

    /// <summary>
    /// Update-Service-Instance-Id
    /// </summary>
    /// <param name="lastIntervalTime">Last-Interval-Time</param>
    /// <param name="now">Now</param>
    private void updateServiceInstanceId( DateTime lastIntervalTime, DateTime now )
    {
      // Update manually instance
      if ( !this.UpdateServiceInstanceId( this.singleton.GetSingletonId( "welvanix.serviceInstance" ), 30
        , this.currentTime.GetCurrentUtcTime(), this.buildInformation.GetExecutingAssemblyProductRelease(), this.buildInformation.GetExecutingAssemblyProductStage(), this.buildInformation.GetExecutingAssemblyProductVersion(), this.buildInformation.GetExecutingAssemblyBuildTime() ) )
      {
        // Log
        this.LogError( "The database is used by another service instance!" );

        // Abort
        this.ServiceManager.AbortRunLevel();
        // The shutdown is started before the throw, so it begins even when the interval caller or
        // Startup catches the StorageException.
        this.program.InitiateShutdown();

        // Error
        throw new StorageException( 0, "The database is used by another service instance!" );
      }
    }

    /// <summary>
    /// Close-All-Connections
    /// </summary>
    private void closeAllConnections()
    {
      // Clean up
      while ( this.connectionPool.TryDequeue( out TConnection connection ) )
      {
        // Close
        try
        {
          // Only connections waiting in the pool are closed; connections leased at this moment are
          // handled by their own PoolConnection.Dispose.
          connection.Close();
          // Exceptions from closing or disposing are swallowed, so one bad connection does not
          // stop the pool from being emptied.
          connection.Dispose();
        }
        catch
        {
        }
      }
    }

    /// <summary>
    /// Test-Configuration
    /// </summary>
    /// <param name="connectionStringBuilder">Connection-String-Builder</param>
    /// <returns>Connection-String-Builder</returns>
    private TConnectionStringBuilder testConfiguration( TConnectionStringBuilder connectionStringBuilder )
    {
      // Check
      try
      {
        // Working
        this.systemHealthClient.SetComponentHealthMessage( HealthStates.Ok, LanguageStringExtension.ToLanguageString( 10207 ) );

        // Test connection
        using ( TConnection connection = this.CreateConnection( connectionStringBuilder.ConnectionString ) )
        {
          // Connect
          this.openConnection( connection );
          this.IsConfiguredDataBaseAvailable = true;

          // Close
          connection.Close();

          // Success
          this.systemHealthClient.SetComponentHealthMessage( HealthStates.Ok, LanguageStringExtension.ToLanguageString( 10208 ) );
        }
      }
      catch ( LogonUserException exception )
      {
        // Abort
        this.ServiceManager.AbortRunLevel();

        // Error
        this.LogError( "The configured database user is invalid: " + exception.Message );

        // Clear
        connectionStringBuilder = null;

        // Health
        this.systemHealthClient.SetComponentHealthMessage( HealthStates.Error, LanguageStringExtension.ToLanguageString( 10218, exception.UserName, exception.Message ) );
        // The same text goes to the diagnostic log, which is separate from the error log entry
        // above.
        this.LogDiagnostic( "The configured database user is invalid: " + exception.Message );

        // Abort
        this.program.InitiateShutdown();
      }
      catch ( Exception exception )
      {
        // Check
        if ( this.IsCriticalException( exception, true ) )
        {
          // Error
          this.LogError( "Database connection failed: " + exception.Message );
          // Critical errors, judged by the subclass with allowMissingDatabase set to true, are
          // rethrown; Startup then fails, and Reconnect returns false.
          this.systemHealthClient.SetComponentHealthMessage( HealthStates.Error, LanguageStringExtension.ToLanguageString( 10209, exception.Message ) );

          // Error
          throw;
        }

        // Warning
        this.LogWarning( $"Database connection failed: {exception}" );
        // A non-critical failure reports a warning and goes on to the fallback against the default
        // database.
        this.systemHealthClient.SetComponentHealthMessage( HealthStates.Warning, LanguageStringExtension.ToLanguageString( 10210, exception.Message ) );

        // Check database
        try
        {
          // Recheck default database
          TConnectionStringBuilder defaultConnectionStringBuilder = new TConnectionStringBuilder() { ConnectionString = connectionStringBuilder.ConnectionString };
          // The subclass points the copy at its default database name, keeping all other settings
          // of the tested configuration.
          this.SetDefaultDataBaseName( ref defaultConnectionStringBuilder );

          // Check
          using ( TConnection connection = this.CreateConnection( defaultConnectionStringBuilder.ConnectionString ) )
          {
            // Only opening the connection is tested; no command runs against the default database.
            this.openConnection( connection );
            // Marks that the configured database itself is not reachable, although a connection to
            // the default database works.
            this.IsConfiguredDataBaseAvailable = false;
            // Returning the default-database builder lets Startup store that connection string.
            // Reconnect rejects this builder, because its database name differs from DataBaseName.
            connectionStringBuilder = defaultConnectionStringBuilder;
          }

          // Working for patching
          this.systemHealthClient.SetComponentHealthMessage( HealthStates.Ok, LanguageStringExtension.ToLanguageString( 10211 ) );
        }
        catch ( Exception exception2 )
        {
          // Abort
          this.ServiceManager.AbortRunLevel();

          // Error
          this.LogError( $"Database configuration is invalid! Reconnect to default database failed: {exception2}" );

          // Clear
          connectionStringBuilder = null;

          // Health
          this.systemHealthClient.SetComponentHealthMessage( HealthStates.Error, LanguageStringExtension.ToLanguageString( 10212 ) );
          // The diagnostic log receives a shorter message than the error log above.
          this.LogDiagnostic( "DB-Configuration invalid!" );

          // Abort
          this.program.InitiateShutdown();
        }
      }

      // Done
      return connectionStringBuilder;
    }

    /// <summary>
    /// Open-Connection
    /// </summary>
    /// <param name="connection">Connection</param>
    private void openConnection( TConnection connection )
    {
      // Check
      if ( connection.State == ConnectionState.Closed )
      {
        // User-Impersonation
        if ( this.DataBaseCredential != null )
        {
          // Prepare impersonation
          Int32 loginType = LoginTypes.ToLoginType( this.applicationConfiguration.GetValue( "loginTypes.mssqlConnection", "Interactive" ) );

          // Impersonate
          using ( this.threadImpersonation.Impersonate( this.DataBaseCredential, loginType, false, true, true ) )
          {
            // Connect
            this.LogDebug( "Open new connection" );
            // The connection is opened while the thread runs under the impersonated account, with
            // the login type taken from configuration, "Interactive" by default.
            connection.Open();
          }
        }
        else
        {
          // Connect
          this.LogDebug( "Open new connection" );
          // Without a credential, the connection opens under the current process identity and the
          // settings in the connection string.
          connection.Open();
        }
      }
    }

    #endregion


    ////////////////////////////////////////////////////////////////////////////
    #region Helper-Class
    /// <summary>
    /// Pool-Connection
    /// </summary>
    private sealed class PoolConnection
      : IDisposable
    {
      /// <summary>
      /// Connection-Pool
      /// </summary>
      private readonly ConcurrentQueue<TConnection> connectionPool;

      /// <summary>
      /// Max-Connection-Age-Minutes
      /// </summary>
      private readonly Int32 maxConnectionAgeMinutes;

      /// <summary>
      /// Stopwatch
      /// </summary>
      private readonly Stopwatch stopwatch;

      /// <summary>
      /// Pool-Connection
      /// </summary>
      /// <param name="connectionPool">Connection-Pool</param>
      /// <param name="connectionFactory">Connection-Factory</param>
      /// <param name="maxConnectionAgeMinutes">Max-Connection-Age-Minutes</param>
      public PoolConnection( ConcurrentQueue<TConnection> connectionPool, Func<TConnection> connectionFactory, Int32 maxConnectionAgeMinutes )
      {
        // Init
        this.connectionPool = connectionPool;
        // The age limit is measured from the creation of this lease, not from the creation of the
        // connection.
        this.maxConnectionAgeMinutes = maxConnectionAgeMinutes;

        // Get connection
        if ( !this.connectionPool.TryDequeue( out TConnection connection ) )
        {
          // A new connection is created only when the pool is empty. It starts closed, and the
          // caller must open it through openConnection.
          connection = connectionFactory();
        }
        // The connection belongs to this lease until Dispose, which either puts it back into the
        // queue or closes it.
        this.Connection = connection;

        // Start stopwatch
        this.stopwatch = Stopwatch.StartNew();
      }

      /// <summary>
      /// Connection
      /// </summary>
      public TConnection Connection { get; }

      /// <summary>
      /// Force-Close
      /// </summary>
      public Boolean ForceClose { get; set; }

      /// <summary>
      /// Dispose
      /// </summary>
      public void Dispose()
      {
        // Put connection back into pool
        if ( this.Connection != null )
        {
          // A connection goes back into the pool only if the lease lasted at most the configured
          // number of minutes, ForceClose is not set and the connection is neither broken nor
          // closed. Example: a lease held for 12 minutes with the default limit of 10 is closed.
          if ( ( this.stopwatch.Elapsed.TotalMinutes <= this.maxConnectionAgeMinutes )
            && !this.ForceClose
            && ( this.Connection.State != ConnectionState.Broken )
            && ( this.Connection.State != ConnectionState.Closed ) )
          {
            // The connection goes back into the pool still open, so the next lease can use it
            // without opening it again.
            this.connectionPool.Enqueue( this.Connection );
          }
          else
          {
            // Close
            try
            {
              // Closing and disposing happen in one try, so a failing Close also skips Dispose.
              // Any exception is swallowed, so Dispose never throws.
              this.Connection.Close();
              // After Dispose the connection object is not put back into the pool; the next lease
              // takes another pooled connection or creates a new one.
              this.Connection.Dispose();
            }
            catch
            {
            }
          }
        }
      }
    }
    #endregion
  }
}

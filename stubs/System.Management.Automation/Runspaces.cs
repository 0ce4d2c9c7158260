// Stand-in for Windows PowerShell's runspaces and pipelines. Mono has no PowerShell engine:
// PowerShell.Invoke and Pipeline.Invoke hand their script on to pwsh (PwshProcess) with the
// runspace's variables; its output comes back as output objects, its errors as error records.
// Each run is a process of its own, so variables that a script sets do not outlive it. A runspace
// on this machine (localhost, its name, loopback) runs as the current process whatever credential
// it holds; remote runspaces (WSMan to another host) are out of reach here: opening one fails.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation.Runspaces;
using System.Net;

namespace System.Management.Automation
{
    public class ErrorRecord
    {
        public ErrorRecord(Exception exception, string errorId, ErrorCategory errorCategory, object targetObject)
        {
            Exception = exception;
            FullyQualifiedErrorId = errorId;
            CategoryInfo = errorCategory;
            TargetObject = targetObject;
        }

        public Exception Exception { get; }
        public string FullyQualifiedErrorId { get; }
        public ErrorCategory CategoryInfo { get; }
        public object TargetObject { get; }

        public override string ToString() => Exception?.Message ?? FullyQualifiedErrorId;
    }

    public enum ErrorCategory
    {
        NotSpecified = 0,
        NotImplemented = 3,
        InvalidArgument = 5,
        InvalidOperation = 7,
        InvalidResult = 11,
        ObjectNotFound = 13,
        ConnectionError = 27,
        AuthenticationError = 28
    }

    public sealed class PowerShell : IDisposable
    {
        private readonly List<string> scripts = new List<string>();

        public static PowerShell Create() => new PowerShell();

        public Runspace Runspace { get; set; }

        public bool HadErrors { get; private set; }

        public PowerShell AddScript(string script)
        {
            scripts.Add(script);
            return this;
        }

        public Collection<PSObject> Invoke()
        {
            var output = PwshProcess.Run(string.Join(Environment.NewLine, scripts), Runspace?.SessionStateProxy.Variables, out var errors);
            HadErrors = errors.Count > 0;
            return output;
        }

        public void Dispose()
        {
        }
    }
}

namespace System.Management.Automation.Runspaces
{
    public abstract class RunspaceConnectionInfo
    {
        public PSCredential Credential { get; set; }
        public string ComputerName { get; set; }
    }

    public sealed class WSManConnectionInfo : RunspaceConnectionInfo
    {
        public bool EnableNetworkAccess { get; set; }
    }

    public sealed class RunspaceConfiguration
    {
        public static RunspaceConfiguration Create() => new RunspaceConfiguration();
    }

    public enum RunspaceState
    {
        BeforeOpen,
        Opened,
        Closed
    }

    public sealed class SessionStateProxy
    {
        private readonly Dictionary<string, object> variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public void SetVariable(string name, object value) => variables[name] = value;

        public object GetVariable(string name) => variables.TryGetValue(name, out var value) ? value : null;

        internal IDictionary<string, object> Variables => variables;
    }

    public sealed class Runspace : IDisposable
    {
        internal Runspace(RunspaceConnectionInfo connectionInfo)
        {
            ConnectionInfo = connectionInfo;
        }

        public RunspaceConnectionInfo ConnectionInfo { get; }

        public RunspaceState RunspaceStateInfo { get; private set; }

        public SessionStateProxy SessionStateProxy { get; } = new SessionStateProxy();

        public void Open()
        {
            var computerName = ConnectionInfo?.ComputerName;
            if (!string.IsNullOrEmpty(computerName) && computerName != "." && !string.Equals(computerName, "localhost", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(computerName, Environment.MachineName, StringComparison.OrdinalIgnoreCase) && !(IPAddress.TryParse(computerName, out var address) && IPAddress.IsLoopback(address)))
                throw new PSRemotingTransportException("Remote runspaces are not available on this host: " + ConnectionInfo.ComputerName);
            RunspaceStateInfo = RunspaceState.Opened;
        }

        public Pipeline CreatePipeline() => new Pipeline(this);

        public void Dispose() => RunspaceStateInfo = RunspaceState.Closed;
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace() => new Runspace(null);

        public static Runspace CreateRunspace(RunspaceConnectionInfo connectionInfo) => new Runspace(connectionInfo);

        public static Runspace CreateRunspace(RunspaceConfiguration configuration) => new Runspace(null);
    }

    public sealed class Command
    {
        public Command(string command, bool isScript)
        {
            CommandText = command;
            IsScript = isScript;
        }

        public string CommandText { get; }
        public bool IsScript { get; }
    }

    public sealed class PipelineReader<T>
    {
        private readonly Queue<T> items = new Queue<T>();

        public event EventHandler DataReady;

        internal void Write(T item)
        {
            items.Enqueue(item);
            DataReady?.Invoke(this, EventArgs.Empty);
        }

        public Collection<T> Read() => new Collection<T>(items.Count > 0 ? new List<T> { items.Dequeue() } : new List<T>());

        public Collection<T> ReadToEnd()
        {
            var all = new Collection<T>(new List<T>(items));
            items.Clear();
            return all;
        }
    }

    public sealed class Pipeline : IDisposable
    {
        private readonly Runspace runspace;

        internal Pipeline(Runspace runspace)
        {
            this.runspace = runspace;
        }

        public List<Command> Commands { get; } = new List<Command>();

        public PipelineReader<PSObject> Output { get; } = new PipelineReader<PSObject>();

        public PipelineReader<object> Error { get; } = new PipelineReader<object>();

        public bool HadErrors { get; private set; }

        public Collection<PSObject> Invoke()
        {
            var output = PwshProcess.Run(string.Join(Environment.NewLine, Commands.Select(command => command.CommandText)), runspace.SessionStateProxy.Variables, out var errors);
            foreach (var error in errors)
                Error.Write(error);
            HadErrors = errors.Count > 0;
            return output;
        }

        public void Dispose()
        {
        }
    }
}


namespace System.Management.Automation
{
    public class PSRemotingTransportException : Exception
    {
        public PSRemotingTransportException(string message) : base(message)
        {
        }
    }
}

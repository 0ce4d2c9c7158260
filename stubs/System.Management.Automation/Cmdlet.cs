// Stand-in for Windows PowerShell's cmdlet model (Cmdlet, its attributes, SwitchParameter, verb
// names): no PowerShell runtime exists under Mono. A host sets a cmdlet's parameters and calls
// Invoke, which runs BeginProcessing, ProcessRecord and EndProcessing and returns what the cmdlet
// wrote; WriteError ends the run with a CmdletInvocationException carrying the error record.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace System.Management.Automation
{
    public abstract class Cmdlet
    {
        private List<object> output;

        protected virtual void BeginProcessing()
        {
        }

        protected virtual void ProcessRecord()
        {
        }

        protected virtual void EndProcessing()
        {
        }

        public void WriteObject(object sendToPipeline) => (output ?? throw new InvalidOperationException("The cmdlet is not running.")).Add(sendToPipeline);

        public void WriteObject(object sendToPipeline, bool enumerateCollection)
        {
            if (enumerateCollection && sendToPipeline is IEnumerable items && !(sendToPipeline is string))
                foreach (object item in items)
                    WriteObject(item);
            else
                WriteObject(sendToPipeline);
        }

        public void WriteError(ErrorRecord errorRecord) => throw new CmdletInvocationException(errorRecord);

        public IEnumerable Invoke() => Invoke<object>();

        public IEnumerable<T> Invoke<T>()
        {
            output = new List<object>();
            try
            {
                BeginProcessing();
                ProcessRecord();
                EndProcessing();
                return output.Cast<T>().ToList();
            }
            finally
            {
                output = null;
            }
        }
    }

    public class CmdletInvocationException : Exception
    {
        public CmdletInvocationException(ErrorRecord errorRecord) : base(errorRecord.ToString(), errorRecord.Exception)
        {
            ErrorRecord = errorRecord;
        }

        public ErrorRecord ErrorRecord { get; }
    }

    public struct SwitchParameter
    {
        public SwitchParameter(bool isPresent)
        {
            IsPresent = isPresent;
        }

        public bool IsPresent { get; }

        public static implicit operator SwitchParameter(bool value) => new SwitchParameter(value);

        public static implicit operator bool(SwitchParameter value) => value.IsPresent;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CmdletAttribute : Attribute
    {
        public CmdletAttribute(string verbName, string nounName)
        {
            VerbName = verbName;
            NounName = nounName;
        }

        public string VerbName { get; }
        public string NounName { get; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
    public sealed class ParameterAttribute : Attribute
    {
        public bool Mandatory { get; set; }
        public int Position { get; set; } = int.MinValue;
        public bool ValueFromPipeline { get; set; }
        public bool ValueFromPipelineByPropertyName { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class OutputTypeAttribute : Attribute
    {
        public OutputTypeAttribute(params Type[] type)
        {
            Type = type;
        }

        public Type[] Type { get; }
    }

    public static class VerbsCommon
    {
        public const string Add = "Add";
        public const string Get = "Get";
        public const string New = "New";
        public const string Remove = "Remove";
        public const string Select = "Select";
        public const string Set = "Set";
    }

    public static class VerbsCommunications
    {
        public const string Connect = "Connect";
        public const string Disconnect = "Disconnect";
    }

    public static class VerbsLifecycle
    {
        public const string Start = "Start";
    }
}

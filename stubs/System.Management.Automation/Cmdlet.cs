// Stand-in for Windows PowerShell's cmdlet model (Cmdlet, PSCmdlet, its attributes, SwitchParameter, verb
// names), which the module builds against. The module runs in PowerShell itself (pwsh), whose own
// cmdlet model takes this one's place; nothing runs a cmdlet here, so writing fails.
namespace System.Management.Automation
{
    public abstract class Cmdlet
    {
        protected virtual void BeginProcessing()
        {
        }

        protected virtual void ProcessRecord()
        {
        }

        protected virtual void EndProcessing()
        {
        }

        public void WriteObject(object sendToPipeline) => throw new NotSupportedException("Cmdlets run in pwsh.");

        public void WriteObject(object sendToPipeline, bool enumerateCollection) => throw new NotSupportedException("Cmdlets run in pwsh.");

        public void WriteError(ErrorRecord errorRecord) => throw new NotSupportedException("Cmdlets run in pwsh.");
    }

    public abstract class PSCmdlet : Cmdlet
    {
        /// <summary>
        /// This throws here too; in PowerShell it turns a path into a provider path against the
        /// current location without checking that it exists.
        /// </summary>
        public string GetUnresolvedProviderPathFromPSPath(string path) => throw new NotSupportedException("Cmdlets run in pwsh.");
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

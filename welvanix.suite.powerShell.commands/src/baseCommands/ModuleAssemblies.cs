using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace welvanix.suite.powerShell.commands.baseCommands
{
    /// <summary>
    /// PowerShell finds a module's assemblies as .dll files beside it; the Web API's assembly that the
    /// cmdlets use is built as the Web API host's exe, so it is loaded from there.
    /// </summary>
    internal static class ModuleAssemblies
    {
        [ModuleInitializer]
        internal static void Initialize() => AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
        {
            var file = Path.Combine(Path.GetDirectoryName(typeof(ModuleAssemblies).Assembly.Location), new AssemblyName(args.Name).Name + ".exe");
            return File.Exists(file) ? Assembly.LoadFrom(file) : null;
        };
    }
}

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

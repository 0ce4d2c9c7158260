/*
 * Provides a PowerShell script engine, reported as type 1, that prepares WinRM on this machine and
 * keeps the WinRM client's TrustedHosts list covering every host a session targets. Initialize
 * opens one runspace that later WinRM commands share. It then configures WinRM for https and
 * trusts the local machine's addresses. CreateSession adds the requested host to the trusted list
 * before returning a PowerShellScriptExecutionSession. Because enableHost uses the runspace,
 * Initialize must run before any session is created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Net;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.interfaces.scripting;

namespace welvanix.core.framework.services.scripting
{
    public sealed class PowerShellScriptEngineService : ScriptEngineService
    {
        public override int Type => 1;

        /// <summary>
        /// Created and opened in Initialize.
        /// </summary>
        private Runspace runspace = null!;

        /// <summary>
        /// Host names already handled; each name is resolved and trusted only once. Also serves as
        /// the lock object.
        /// </summary>
        private readonly HashSet<string> enabledHosts = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Every address trusted so far, kept because each WinRM update writes the whole list.
        /// </summary>
        private readonly HashSet<string> trustedAddresses = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Set by the latest CreateSession and used only for logging, so enableHost logs nothing
        /// during Initialize.
        /// </summary>
        private ServiceManager? sessionServiceManager = null;

        public override IScriptExecutionSession CreateSession(ServiceManager serviceManager, string userName, System.Security.SecureString password, string host)
        {
            this.sessionServiceManager = serviceManager;
            serviceManager.GetFeature<ILogger>()?.Info("ScriptExecutionSession", "CreateSession for User: " + userName + " on " + host);
            // The log line above still shows the host before this default is applied.
            host = host ?? "localhost";

            serviceManager.GetFeature<ILogger>()?.Info("ScriptExecutionSession", "CreateSession enableHost");
            enableHost(new[] { host });
            serviceManager.GetFeature<ILogger>()?.Info("ScriptExecutionSession", "CreateSession enableHost successful");

            return new PowerShellScriptExecutionSession(ServiceManager, userName, password, host);

        }
        protected override void Initialize()
        {
            base.Initialize();

            runspace = RunspaceFactory.CreateRunspace();
            runspace.Open();

            using (PowerShell powerShell = PowerShell.Create())
            {
                powerShell.Runspace = runspace;
                powerShell.AddScript("WinRM QuickConfig -Transport:https -quiet -force");
                powerShell.Invoke();
            }

            enableHost(new[] { Environment.MachineName.ToUpper(), Dns.GetHostEntry("localhost").HostName, IPAddress.Loopback.ToString() });

        }

        private void enableHost(string[] hostNames)
        {
            lock (enabledHosts)
            {
                sessionServiceManager?.GetFeature<ILogger>()?.Info("ScriptExecutionSession", "CreateSession enableHost 1 " + string.Join(";", hostNames));
                // HashSet.Add returns false for names already present, so only new names remain.
                // For example, with "localhost" enabled, ["localhost","srv1"] becomes ["srv1"].
                hostNames = hostNames.Where(hostName => enabledHosts.Add(hostName)).ToArray();
                sessionServiceManager?.GetFeature<ILogger>()?.Info("ScriptExecutionSession", "CreateSession enableHost 2 " + string.Join(";", hostNames));
                if (hostNames.Length > 0)
                {
                    sessionServiceManager?.GetFeature<ILogger>()?.Info("ScriptExecutionSession", "CreateSession enableHost 3 " + string.Join(";", hostNames));
                    // Each new name is resolved through DNS, and the addresses are merged into one
                    // set so that duplicates drop out.
                    var ipAddresses = hostNames.Aggregate(new List<IPAddress>(), (list, hostName) =>
                    {
                        list.AddRange(Dns.GetHostAddresses(hostName));
                        return list;
                    }).ToHashSet();
                    sessionServiceManager?.GetFeature<ILogger>()?.Info("ScriptExecutionSession", "CreateSession enableHost 4 " + string.Join(";", hostNames));
                    using (PowerShell powerShell = PowerShell.Create())
                    {
                        sessionServiceManager?.GetFeature<ILogger>()?.Info("ScriptExecutionSession", "CreateSession enableHost 5 " + string.Join(";", hostNames));
                        powerShell.Runspace = runspace;
                        sessionServiceManager?.GetFeature<ILogger>()?.Info("ScriptExecutionSession", "CreateSession enableHost 6 " + string.Join(";", hostNames));
                        trustedAddresses.UnionWith(ipAddresses.Select(ipAddress => ipAddress.ToString()));
                        // The doubled braces escape string.Format and produce
                        // '@{TrustedHosts="a,b"}'. The list holds every stored address, so
                        // addresses trusted earlier stay trusted.
                        powerShell.AddScript(string.Format("WinRM set winrm/config/client '@{{TrustedHosts=\"{0}\"}}'", string.Join(",", trustedAddresses)));
                        sessionServiceManager?.GetFeature<ILogger>()?.Info("ScriptExecutionSession", "CreateSession enableHost 7 " + string.Join(";", hostNames));
                        powerShell.Invoke();
                        sessionServiceManager?.GetFeature<ILogger>()?.Info("ScriptExecutionSession", "CreateSession enableHost 8 " + string.Join(";", hostNames));

                    }
                }
                sessionServiceManager?.GetFeature<ILogger>()?.Info("ScriptExecutionSession", "CreateSession enableHost last " + string.Join(";", hostNames));
            }
        }
    }
}

using System;
using System.Linq;
using System.Management.Automation;
using System.Net;
using Newtonsoft.Json;
using welvanix.suite.powerShell.commands.certificateCommands;
using welvanix.suite.powerShell.commands.informationCommands;
using welvanix.suite.powerShell.commands.sessionCommands;
using welvanix.suite.powerShell.data;

namespace welvanix.suite.powerShell.example
{
    /// <summary>
    /// Runs Connect-CARO, Get-CaroVersion, Get-CaroTools, Get-CaroAllCredentials and Disconnect-CARO
    /// against the Web API on 127.0.0.1. Arguments: user name, password, port (default 8090).
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = args.Length > 2 ? int.Parse(args[2]) : 8090;
            try
            {
                var session = new ConnectCommand { HostName = "127.0.0.1", Port = port, NoSsl = true, Credential = new PSCredential(args[0], new NetworkCredential("", args[1]).SecurePassword) }.Invoke<PsCaroSessionData>().Single();
                Console.WriteLine($"Connect-CARO: session {session.UserToken.Session.SessionId}");
                Console.WriteLine($"Get-CaroVersion: {new GetCaroVersionCommand { HostName = "127.0.0.1", Port = port, NoSsl = true }.Invoke<object>().FirstOrDefault()}");
                foreach (var tool in new GetCaroToolsCommand { CaroSession = session }.Invoke<object>())
                    Console.WriteLine($"Get-CaroTools: {JsonConvert.SerializeObject(tool)}");
                foreach (var credential in new GetAllCredentialCommand { CaroSession = session }.Invoke<object>())
                    Console.WriteLine($"Get-CaroAllCredentials: {JsonConvert.SerializeObject(credential)}");
                Console.WriteLine($"Disconnect-CARO: {new DisconnectCommand { CaroSession = session }.Invoke<object>().Single()}");
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }
    }
}

// Stand-in for Windows PowerShell's script engine: runs a script in a pwsh process (the file that
// the environment variable PWSH names, else pwsh on PATH). The script and its variables go in as
// JSON on standard input; the last line written back holds the output objects (each as JSON) and
// the error texts.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace System.Management.Automation
{
    internal static class PwshProcess
    {
        // The script runs in a runspace of its own with the variables set in it, so that `exit` ends the script and not pwsh;
        // informational records (warnings, verbose, host writes) stay in the runspace's streams as a host-less runspace keeps them.
        private const string Host = @"$ProgressPreference = 'SilentlyContinue'
${__in} = [Console]::In.ReadToEnd() | ConvertFrom-Json
${__out} = [Collections.Generic.List[string]]::new(); ${__err} = [Collections.Generic.List[string]]::new()
${__ps} = [powershell]::Create().AddScript(${__in}.script)
foreach (${__v} in ${__in}.variables.PSObject.Properties) { ${__ps}.Runspace.SessionStateProxy.SetVariable(${__v}.Name, ${__v}.Value) }
foreach (${__v} in ${__in}.credentials.PSObject.Properties) { ${__ps}.Runspace.SessionStateProxy.SetVariable(${__v}.Name, [pscredential]::new(${__v}.Value.UserName, (ConvertTo-SecureString ${__v}.Value.Password -AsPlainText -Force))) }
try {
  ${__ps}.Invoke() | ForEach-Object { ${__out}.Add((ConvertTo-Json -InputObject $_ -Depth 3 -Compress -EscapeHandling EscapeNonAscii -WarningAction Ignore)) }
} catch { ${__ps}.Streams.Error.Add([Management.Automation.ErrorRecord]::new($_.Exception.InnerException, 'ScriptError', 'NotSpecified', $null)) }
${__ps}.Streams.Error | ForEach-Object { ${__err}.Add(""$_"") }
ConvertTo-Json -Compress -EscapeHandling EscapeNonAscii @{ output = ${__out}.ToArray(); errors = ${__err}.ToArray() }";

        private static readonly JsonSerializer serializer = JsonSerializer.Create(new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore });

        public static Collection<PSObject> Run(string script, IDictionary<string, object> variables, out List<ErrorRecord> errors)
        {
            var input = new JObject { ["script"] = script, ["variables"] = new JObject(), ["credentials"] = new JObject() };
            foreach (var variable in variables ?? new Dictionary<string, object>())
                if (variable.Value is PSCredential credential)
                    ((JObject)input["credentials"])[variable.Key] = new JObject { ["UserName"] = credential.UserName, ["Password"] = new NetworkCredential("", credential.Password).Password };
                else
                    ((JObject)input["variables"])[variable.Key] = toJson(variable.Value);

            string result = null, failure = null;
            try
            {
                using var process = Process.Start(new ProcessStartInfo(Environment.GetEnvironmentVariable("PWSH") ?? "pwsh", "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(Host)))
                {
                    UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
                });
                var standardError = process.StandardError.ReadToEndAsync();
                var bytes = Encoding.ASCII.GetBytes(JsonConvert.SerializeObject(input, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii }));
                process.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
                process.StandardInput.Close();
                result = process.StandardOutput.ReadToEnd().Split('\n').LastOrDefault(line => line.Trim().Length > 0);
                process.WaitForExit();
                if (result == null || !result.StartsWith("{"))
                    failure = $"pwsh ended with exit code {process.ExitCode}: {standardError.Result}";
            }
            catch (Win32Exception e)
            {
                failure = "pwsh could not be started (set PWSH or put it on PATH): " + e.Message;
            }

            if (failure != null)
            {
                errors = new List<ErrorRecord> { new ErrorRecord(new InvalidOperationException(failure), "PwshFailed", ErrorCategory.NotSpecified, script) };
                return new Collection<PSObject>();
            }
            var answer = JObject.Parse(result);
            // Each error keeps only its text, in a plain Exception; PowerShell's records keep the
            // original exception and category.
            errors = answer["errors"].Select(text => new ErrorRecord(new Exception((string)text), "ScriptError", ErrorCategory.NotSpecified, script)).ToList();
            // Output comes back as JSON, so objects are note-property PSObjects rather than their
            // own types, and anything deeper than three levels is its string form; PowerShell's
            // engine returns the objects themselves.
            return new Collection<PSObject>(answer["output"].Select(json => JToken.Parse((string)json)).Select(token =>
                token.Type == JTokenType.Null ? null : token is JObject ? (PSObject)fromJson(token) : new PSObject(fromJson(token))).ToList());
        }

        private static JToken toJson(object value) => value switch
        {
            null => JValue.CreateNull(),
            PSObject psObject when ReferenceEquals(psObject.BaseObject, psObject) => new JObject(psObject.Properties.Select(property => new JProperty(property.Name, toJson(property.Value)))),
            PSObject psObject => toJson(psObject.BaseObject),
            IList list => new JArray(list.Cast<object>().Select(toJson)),
            _ => JToken.FromObject(value, serializer)
        };

        private static object fromJson(JToken token)
        {
            switch (token)
            {
                case JObject properties:
                    var psObject = new PSObject();
                    foreach (var property in properties.Properties())
                        psObject.Properties.Add(new PSNoteProperty(property.Name, fromJson(property.Value)));
                    return psObject;
                case JArray items:
                    return items.Select(fromJson).ToList();
                default:
                    return ((JValue)token).Value;
            }
        }
    }
}

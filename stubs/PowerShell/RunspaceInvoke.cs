// Stand-in for System.Management.Automation's RunspaceInvoke (the PowerShell runspace, not usable on
// net48 / Mono): only the members SELREFEN.I2.Updater calls. The runspace is one PowerShell 7 process
// (pwsh, the dotnet tool "PowerShell" 7.6.10 in ~/.dotnet/tools or on PATH) that runs each script given
// to Invoke in one scope, so the variables a script sets are there for the next one; Invoke returns the
// script's output and its errors (the error stream), and throws what the script throws.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;

namespace System.Management.Automation
{
    public class RunspaceInvoke : IDisposable
    {
        // Reads the path of a script per line, dot-sources it and writes its output and errors to
        // <path>.json, then the path as the end of the script's console output.
        private const string Driver = @"
while ($null -ne ($__script = [Console]::In.ReadLine())) {
  $__thrown = $null
  $__items = @(try { . $__script 2>&1 } catch { $__thrown = $_.Exception.Message }) | ForEach-Object {
    if ($_ -is [System.Management.Automation.ErrorRecord]) { @{ Error = $_.Exception.Message; Id = $_.FullyQualifiedErrorId; Line = $_.InvocationInfo.Line; Position = $_.InvocationInfo.PositionMessage } }
    elseif ($null -eq $_) { @{} }
    elseif ($_ -is [int]) { @{ Int = $_ } }
    else { @{ Text = ""$_"" } }
  }
  ConvertTo-Json -Depth 3 -Compress -InputObject @{ Items = @($__items); Thrown = $__thrown } | Set-Content -Encoding utf8 ""$__script.json""
  [Console]::Out.WriteLine($__script)
}";

        private readonly string folder = Path.Combine(Path.GetTempPath(), "runspace-" + Guid.NewGuid().ToString("N"));
        private readonly Process pwsh;

        public RunspaceInvoke()
        {
            Directory.CreateDirectory(folder);
            string driver = Path.Combine(folder, "driver.ps1");
            File.WriteAllText(driver, Driver);
            string tool = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dotnet/tools/pwsh");
            ProcessStartInfo start = new ProcessStartInfo(File.Exists(tool) ? tool : "pwsh", "-NoLogo -NoProfile -NonInteractive -File \"" + driver + "\"");
            start.UseShellExecute = false;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            pwsh = Process.Start(start);
        }

        public Collection<PSObject> Invoke(string command, IEnumerable input, out IList errors)
        {
            string script = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".ps1");
            File.WriteAllText(script, command);
            pwsh.StandardInput.WriteLine(script);
            pwsh.StandardInput.Flush();
            string line;
            while ((line = pwsh.StandardOutput.ReadLine()) != script)
            {
                if (line == null)
                    throw new InvalidOperationException("PowerShell ended");
                Console.WriteLine(line);
            }
            var result = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(script + ".json"));
            if (result["Thrown"] != null)
                throw new Exception((string)result["Thrown"]);
            Collection<PSObject> output = new Collection<PSObject>();
            errors = new List<PSObject>();
            foreach (Dictionary<string, object> item in (object[])result["Items"])
            {
                if (item.ContainsKey("Error"))
                    errors.Add(new PSObject(new ErrorRecord(item)));
                else if (item.ContainsKey("Int"))
                    output.Add(new PSObject(item["Int"]));
                else
                    output.Add(item.ContainsKey("Text") ? new PSObject(item["Text"]) : null);
            }
            return output;
        }

        public void Dispose()
        {
            pwsh.StandardInput.Close();
            pwsh.WaitForExit();
            Directory.Delete(folder, true);
        }
    }

    public class PSObject
    {
        public object BaseObject { get; private set; }

        public PSObject(object obj)
        {
            BaseObject = obj;
        }

        public override string ToString()
        {
            return BaseObject.ToString();
        }
    }

    public class ErrorRecord
    {
        public Exception Exception { get; private set; }
        public string FullyQualifiedErrorId { get; private set; }
        public InvocationInfo InvocationInfo { get; private set; }

        internal ErrorRecord(Dictionary<string, object> error)
        {
            Exception = new Exception((string)error["Error"]);
            FullyQualifiedErrorId = (string)error["Id"];
            InvocationInfo = new InvocationInfo { Line = (string)error["Line"], PositionMessage = (string)error["Position"] };
        }

        public override string ToString()
        {
            return Exception.Message;
        }
    }

    public class InvocationInfo
    {
        public string Line { get; internal set; }
        public string PositionMessage { get; internal set; }
    }
}

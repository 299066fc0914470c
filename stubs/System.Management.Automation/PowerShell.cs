// Stand-in for Windows PowerShell's engine: the members GpsPhotoTagger calls; Invoke() runs the script in pwsh.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Text;
using System.Threading;

namespace System.Management.Automation.Runspaces
{
    public enum PSThreadOptions { UseCurrentThread = 3 }

    public class Runspace : IDisposable
    {
        public ApartmentState ApartmentState { get; set; }
        public PSThreadOptions ThreadOptions { get; set; }

        /// <summary>
        /// Open does nothing in this stub, while the real Runspace.Open starts the runspace.
        /// ApartmentState and ThreadOptions set on a runspace have no effect here.
        /// </summary>
        public void Open()
        {
        }

        public void Dispose()
        {
        }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace()
        {
            return new Runspace();
        }
    }
}

namespace System.Management.Automation
{
    public class PSObject
    {
        internal string Text;

        public override string ToString()
        {
            return Text;
        }
    }

    public class ErrorRecord
    {
        internal string Text;

        public override string ToString()
        {
            return Text;
        }
    }

    public class PSDataCollection<T>
    {
        internal readonly List<T> Items = new List<T>();

        public int Count
        {
            get { return Items.Count; }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return Items.GetEnumerator();
        }
    }

    public sealed class PSDataStreams
    {
        public PSDataCollection<ErrorRecord> Error { get; } = new PSDataCollection<ErrorRecord>();
    }

    public sealed class PowerShell : IDisposable
    {
        private readonly StringBuilder command = new StringBuilder();

        public Runspace Runspace { get; set; }
        public PSDataStreams Streams { get; } = new PSDataStreams();

        public static PowerShell Create()
        {
            return new PowerShell();
        }

        public PowerShell AddScript(string script)
        {
            command.Append("[void][Reflection.Assembly]::LoadFrom(" + Quote(Assembly.GetEntryAssembly().Location) + "); & ([scriptblock]::Create(" + Quote(script) + "))");
            return this;
        }

        public PowerShell AddParameter(string parameterName)
        {
            command.Append(" -" + parameterName);
            return this;
        }

        public PowerShell AddParameter(string parameterName, object value)
        {
            command.Append(" -" + parameterName + " " + Quote(Convert.ToString(value)));
            return this;
        }

        /// <summary>
        /// Unlike the in-process engine, this stub runs the script in a separate pwsh process and
        /// returns each stdout line as a PSObject holding only that text. Stderr lines go into
        /// Streams.Error as text, and an InvalidOperationException is thrown whenever pwsh exits
        /// with a nonzero code.
        /// </summary>
        public Collection<PSObject> Invoke()
        {
            string script = "try { " + command + " 2>&1 | ForEach-Object { if ($_ -is [Management.Automation.ErrorRecord]) { [Console]::Error.WriteLine($_) } else { \"$_\" } } }" +
                " catch { [Console]::Error.WriteLine($_); exit 1 }";
            ProcessStartInfo startInfo = new ProcessStartInfo("pwsh", "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)));
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = startInfo.RedirectStandardError = true;
            startInfo.StandardOutputEncoding = startInfo.StandardErrorEncoding = Encoding.UTF8;
            using (Process process = Process.Start(startInfo))
            {
                process.ErrorDataReceived += (sender, e) => { if (e.Data != null) Streams.Error.Items.Add(new ErrorRecord { Text = e.Data }); };
                process.BeginErrorReadLine();
                Collection<PSObject> output = new Collection<PSObject>();
                for (string line; (line = process.StandardOutput.ReadLine()) != null; )
                {
                    output.Add(new PSObject { Text = line });
                }
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException(string.Join("\n", Streams.Error.Items));
                }
                return output;
            }
        }

        public void Dispose()
        {
        }

        private static string Quote(string value)
        {
            return "'" + value.Replace("'", "''") + "'";
        }
    }
}

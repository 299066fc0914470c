/*
 * Runs one of several PowerShell scripts embedded in this executable, chosen by the first
 * command-line argument, and turns the result into a process exit code. Main first diverts
 * "--apply-update" to UpdateChecker. Otherwise GetMode picks ui, helper, cloud or convert,
 * GetScriptArgs strips the mode flag, and RunEmbeddedScript loads the matching resource, binds the
 * remaining arguments through per-mode allow-lists and invokes it in a fresh runspace. Script
 * output is echoed to stdout for non-UI or automation runs, and any failure ends with exit code 1,
 * reported in a message box only for an interactive UI launch and otherwise on stderr.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using GpsPhotoTagger;

internal static class Program
{
    /// <summary>
    /// Manifest resource names looked up by GetResourceName; ReadResource throws if the assembly
    /// lacks one.
    /// </summary>
    private const string UiResource = "GpsPhotoTagger.UiScript";
    private const string HelperResource = "GpsPhotoTagger.HelperScript";
    private const string CloudResource = "GpsPhotoTagger.CloudScript";
    private const string ConverterResource = "GpsPhotoTagger.ConverterScript";

    [STAThread]
    private static int Main(string[] args)
    {
        // Handled before GetMode, which would reject this flag as an unknown internal mode; the
        // updater's own return value becomes the exit code.
        if (args.Length > 0 && string.Equals(args[0], "--apply-update", StringComparison.OrdinalIgnoreCase))
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            return UpdateChecker.ApplyUpdate(args);
        }

        // Defaults are set outside the try so the catch can still choose how to report when
        // GetMode or GetScriptArgs throws.
        string mode = "ui";
        string[] scriptArgs = new string[0];
        // Any "--" first argument counts as internal, so even an unknown mode reports on stderr
        // instead of a message box.
        bool internalMode = args.Length > 0 && args[0].StartsWith("--", StringComparison.Ordinal);
        try
        {
            mode = GetMode(args);
            scriptArgs = GetScriptArgs(args, mode);

            string appDir = AppDomain.CurrentDomain.BaseDirectory;
            // Process-level only, so the variable reaches the script, which runs in this process,
            // without changing the user's environment.
            Environment.SetEnvironmentVariable("GPS_PHOTO_TAGGER_APP_DIR", appDir, EnvironmentVariableTarget.Process);

            EmbeddedScriptResult result = RunEmbeddedScript(mode, scriptArgs);
            // A UI run prints script output only when an automation switch is present.
            if (mode != "ui" || IsAutomationMode(scriptArgs))
            {
                WriteLines(Console.OpenStandardOutput(), result.Output);
            }
            if (result.ExitCode != 0)
            {
                // A failed script is rethrown so the single catch below handles all reporting and
                // returns 1.
                throw new InvalidOperationException(result.Error);
            }
            return 0;
        }
        catch (Exception ex)
        {
            if (!internalMode && mode == "ui" && !IsAutomationMode(scriptArgs))
            {
                MessageBox.Show(ex.Message, "Nature Photo GPS Tracker Desktop", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else
            {
                WriteLine(Console.OpenStandardError(), ex.Message);
            }
            return 1;
        }
    }

    /// <summary>
    /// Never throws: setup, binding or invocation failures become exit code 1 with no output. A
    /// script that writes three objects and one error record returns ExitCode 1 with all three
    /// lines plus the error text.
    /// </summary>
    internal static EmbeddedScriptResult RunEmbeddedScript(string mode, string[] args)
    {
        try
        {
            using (Runspace runspace = RunspaceFactory.CreateRunspace())
            {
                // UseCurrentThread runs the script on the Main thread, which [STAThread] makes
                // STA, as Windows Forms code in the scripts requires.
                runspace.ApartmentState = ApartmentState.STA;
                runspace.ThreadOptions = PSThreadOptions.UseCurrentThread;
                runspace.Open();

                using (PowerShell powerShell = PowerShell.Create())
                {
                    powerShell.Runspace = runspace;
                    powerShell.AddScript(ReadResource(GetResourceName(mode)));
                    AddParameters(powerShell, mode, args);

                    Collection<PSObject> invokeOutput = powerShell.Invoke();
                    List<string> lines = new List<string>();
                    foreach (PSObject item in invokeOutput)
                    {
                        // Null pipeline items become empty lines so the line count matches the
                        // object count.
                        lines.Add(item == null ? "" : item.ToString());
                    }

                    // Success depends only on the error stream; terminating errors surface as
                    // exceptions and reach the outer catch.
                    if (powerShell.Streams.Error.Count == 0)
                    {
                        return new EmbeddedScriptResult(0, lines.ToArray(), "");
                    }

                    StringBuilder error = new StringBuilder();
                    foreach (ErrorRecord record in powerShell.Streams.Error)
                    {
                        error.AppendLine(record.ToString());
                    }
                    return new EmbeddedScriptResult(1, lines.ToArray(), error.ToString().Trim());
                }
            }
        }
        catch (Exception ex)
        {
            return new EmbeddedScriptResult(1, new string[0], ex.Message);
        }
    }

    private static string GetMode(string[] args)
    {
        // With no arguments, or a first argument not starting with "--", everything is treated as
        // UI parameters, e.g. "-Language en".
        if (args.Length == 0 || !args[0].StartsWith("--", StringComparison.Ordinal))
        {
            return "ui";
        }
        if (string.Equals(args[0], "--helper", StringComparison.OrdinalIgnoreCase))
        {
            return "helper";
        }
        if (string.Equals(args[0], "--cloud", StringComparison.OrdinalIgnoreCase))
        {
            return "cloud";
        }
        if (string.Equals(args[0], "--convert", StringComparison.OrdinalIgnoreCase))
        {
            return "convert";
        }

        throw new ArgumentException("Unknown internal mode.");
    }

    private static string[] GetScriptArgs(string[] args, string mode)
    {
        if (mode == "ui")
        {
            return args;
        }
        // Non-UI modes always have the mode flag at index 0, so length is at least 1;
        // ["--convert","-TripId","7"] becomes ["-TripId","7"].
        string[] scriptArgs = new string[args.Length - 1];
        Array.Copy(args, 1, scriptArgs, 0, scriptArgs.Length);
        return scriptArgs;
    }

    private static string GetResourceName(string mode)
    {
        switch (mode)
        {
            case "helper": return HelperResource;
            case "cloud": return CloudResource;
            case "convert": return ConverterResource;
            default: return UiResource;
        }
    }

    private static string ReadResource(string name)
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        using (Stream stream = assembly.GetManifestResourceStream(name))
        {
            if (stream == null)
            {
                throw new InvalidOperationException("Missing embedded application resource: " + name);
            }
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true))
            {
                return reader.ReadToEnd();
            }
        }
    }

    /// <summary>
    /// Arguments must come as name or name-value pairs. All leading dashes are trimmed, so "-Gpx"
    /// and "--Gpx" bind the same parameter, and values are passed as strings, e.g.
    /// "-CameraTimeOffsetSeconds 3600" binds the text "3600". A bare "-", a stray value or a name
    /// outside the mode's lists throws ArgumentException.
    /// </summary>
    private static void AddParameters(PowerShell powerShell, string mode, string[] args)
    {
        for (int i = 0; i < args.Length; i++)
        {
            string name = args[i];
            if (!name.StartsWith("-", StringComparison.Ordinal) || name.Length == 1)
            {
                throw new ArgumentException("Expected a named application argument.");
            }

            string parameterName = name.TrimStart('-');
            if (IsValueParameter(mode, parameterName))
            {
                if (i + 1 >= args.Length)
                {
                    throw new ArgumentException("Missing value for application argument: " + name);
                }
                powerShell.AddParameter(parameterName, args[++i]);
            }
            else if (IsSwitchParameter(mode, parameterName))
            {
                powerShell.AddParameter(parameterName);
            }
            else
            {
                throw new ArgumentException("Unknown application argument: " + name);
            }
        }
    }

    /// <summary>
    /// Checked before IsSwitchParameter; a name in neither list is rejected.
    /// </summary>
    private static bool IsValueParameter(string mode, string name)
    {
        if (mode == "ui")
        {
            return IsAny(name, "InitialFolder", "VisibleSmokeFolder", "ScreenshotPath", "SmokeFolder", "Language");
        }
        if (mode == "helper")
        {
            return IsAny(name, "TripPackage", "Gpx", "Folder", "PhotoTimezone", "CameraTimeOffsetSeconds", "ExifToolPath", "GeneratedAtUnix");
        }
        if (mode == "cloud")
        {
            return IsAny(name, "OutputPath", "SessionBackupPath", "GoogleClientSecret", "Language");
        }
        if (mode == "convert")
        {
            return IsAny(name, "BackupPath", "TripId", "OutputPath");
        }
        return false;
    }

    /// <summary>
    /// Convert mode has no switches, so any flag without a value fails there.
    /// </summary>
    private static bool IsSwitchParameter(string mode, string name)
    {
        if (mode == "ui")
        {
            return IsAny(name, "SelfCheck", "WindowSelfCheck");
        }
        if (mode == "helper")
        {
            return IsAny(name, "UsePhotoTimeFixture", "WriteReport", "WriteGpsExif");
        }
        if (mode == "cloud")
        {
            return IsAny(name, "SelfCheck");
        }
        return false;
    }

    /// <summary>
    /// Case-insensitive, so "language" matches "Language".
    /// </summary>
    private static bool IsAny(string value, params string[] allowed)
    {
        foreach (string item in allowed)
        {
            if (string.Equals(value, item, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Compares whole tokens, single leading dash included, ignoring case; a token in value
    /// position also matches.
    /// </summary>
    private static bool HasSwitch(string[] args, string name)
    {
        foreach (string arg in args)
        {
            if (string.Equals(arg, name, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// SmokeFolder and VisibleSmokeFolder take values, but the name alone is enough to mark an
    /// automation run.
    /// </summary>
    private static bool IsAutomationMode(string[] args)
    {
        return HasSwitch(args, "-SelfCheck") || HasSwitch(args, "-WindowSelfCheck") || HasSwitch(args, "-SmokeFolder") || HasSwitch(args, "-VisibleSmokeFolder");
    }

    private static void WriteLines(Stream stream, IEnumerable<string> lines)
    {
        // UTF-8 without a byte-order mark keeps piped output free of a leading BOM; disposing the
        // writer closes the opened stream.
        using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)))
        {
            foreach (string line in lines)
            {
                writer.WriteLine(line ?? "");
            }
        }
    }

    private static void WriteLine(Stream stream, string line)
    {
        // Same encoding as WriteLines; a null message is written as an empty line.
        using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)))
        {
            writer.WriteLine(line ?? "");
        }
    }
}

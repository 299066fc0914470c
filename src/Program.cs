/*
 * Runs embedded scripts and opens web pages in a browser for the tagger. EmbeddedScriptBridge
 * accepts only three mode names and hands the rest to Program.RunEmbeddedScript, returning an
 * EmbeddedScriptResult. BrowserLauncher first asks the shell to open a URL. If that throws, it
 * tries each browser executable from GetBrowserCandidates in turn: the registry's https handler
 * first, then fixed install paths.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;

namespace GpsPhotoTagger
{
    public sealed class EmbeddedScriptResult
    {
        public int ExitCode { get; private set; }
        public string[] Output { get; private set; }
        public string Error { get; private set; }

        /// <summary>
        /// Null output or error become an empty array or empty string, so callers can read both
        /// without null checks.
        /// </summary>
        internal EmbeddedScriptResult(int exitCode, string[] output, string error)
        {
            ExitCode = exitCode;
            Output = output ?? new string[0];
            Error = error ?? "";
        }
    }

    public static class EmbeddedScriptBridge
    {
        public static EmbeddedScriptResult Run(string mode, string[] args)
        {
            // An unknown mode gets exit code 1 and an error message without calling into Program;
            // a null args array is passed on as an empty one.
            if (mode != "helper" && mode != "cloud" && mode != "convert")
            {
                return new EmbeddedScriptResult(1, new string[0], "Unknown embedded application mode.");
            }
            return Program.RunEmbeddedScript(mode, args ?? new string[0]);
        }
    }

    public static class BrowserLauncher
    {
        public static void Open(string url)
        {
            Uri target;
            // Only absolute http or https URIs pass, so a file path or other scheme is rejected
            // before anything is launched.
            if (!Uri.TryCreate(url, UriKind.Absolute, out target) ||
                (target.Scheme != Uri.UriSchemeHttps && target.Scheme != Uri.UriSchemeHttp))
            {
                throw new ArgumentException("Only HTTP or HTTPS URLs can be opened.", "url");
            }
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(url);
                startInfo.UseShellExecute = true;
                Process.Start(startInfo);
                return;
            }
            catch (Exception firstError)
            {
                foreach (string candidate in GetBrowserCandidates())
                {
                    if (!File.Exists(candidate)) continue;
                    try
                    {
                        ProcessStartInfo startInfo = new ProcessStartInfo();
                        startInfo.FileName = candidate;
                        // The URL is wrapped in quotes as one argument, and any quote inside it
                        // becomes %22 so it cannot end that argument early.
                        startInfo.Arguments = "\"" + url.Replace("\"", "%22") + "\"";
                        startInfo.UseShellExecute = false;
                        Process.Start(startInfo);
                        return;
                    }
                    catch
                    {
                    }
                }
                // Reached only when every candidate was missing or failed to start; the shell's
                // original exception is kept as the inner exception.
                throw new InvalidOperationException("No installed web browser could be opened.", firstError);
            }
        }

        public static string ParseExecutable(string command)
        {
            if (String.IsNullOrWhiteSpace(command)) return "";
            string value = Environment.ExpandEnvironmentVariables(command.Trim());
            // For a quoted command such as "C:\B\b.exe" --url "%1", the text between the first two
            // quotes, C:\B\b.exe, is returned; an empty pair of quotes gives "".
            if (value[0] == '"')
            {
                int end = value.IndexOf('"', 1);
                return end > 1 ? value.Substring(1, end - 1) : "";
            }
            int exeEnd = value.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            // Unquoted, everything up to and including the first ".exe" is kept, so C:\B\b.exe -x
            // gives C:\B\b.exe.
            return exeEnd >= 0 ? value.Substring(0, exeEnd + 4).Trim() : "";
        }

        private static List<string> GetBrowserCandidates()
        {
            List<string> candidates = new List<string>();
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey("https\\shell\\open\\command"))
                {
                    // A failed parse adds "", which File.Exists rejects in Open, so it is skipped.
                    if (key != null) candidates.Add(ParseExecutable(Convert.ToString(key.GetValue(null))));
                }
            }
            catch
            {
            }
            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            candidates.Add(Path.Combine(programFilesX86, "Microsoft\\Edge\\Application\\msedge.exe"));
            candidates.Add(Path.Combine(programFiles, "Microsoft\\Edge\\Application\\msedge.exe"));
            candidates.Add(Path.Combine(programFiles, "Google\\Chrome\\Application\\chrome.exe"));
            candidates.Add(Path.Combine(programFilesX86, "Google\\Chrome\\Application\\chrome.exe"));
            candidates.Add(Path.Combine(localAppData, "Google\\Chrome\\Application\\chrome.exe"));
            candidates.Add(Path.Combine(programFiles, "Mozilla Firefox\\firefox.exe"));
            candidates.Add(Path.Combine(programFilesX86, "Mozilla Firefox\\firefox.exe"));
            return candidates;
        }
    }
}

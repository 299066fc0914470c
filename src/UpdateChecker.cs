/*
 * Replaces one file with another and restarts it. The code waits until no running process has the
 * id given in args[3], copies args[1] over args[2], deletes args[1] and starts args[2]. Any
 * failure is shown in a message box and gives exit code 1. args[0] is not read.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace GpsPhotoTagger
{
    internal static class UpdateChecker
    {
        internal static int ApplyUpdate(string[] args)
        {
            try
            {
                // The wait is skipped when only three arguments are given. Process ids are
                // compared as strings.
                while (args.Length > 3 && Array.Exists(Process.GetProcesses(), process => process.Id.ToString() == args[3]))
                {
                    Thread.Sleep(200);
                }
                for (int attempt = 1; ; attempt++)
                {
                    try
                    {
                        File.Copy(args[1], args[2], true);
                        break;
                    }
                    catch (IOException) when (attempt < 10)
                    {
                        Thread.Sleep(500);
                    }
                }
                File.Delete(args[1]);
                Process.Start(Path.GetFullPath(args[2]));
                return 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Nature Photo GPS Tracker Desktop");
                return 1;
            }
        }
    }
}

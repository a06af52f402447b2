/*
 * Stand-in for 7-Zip's 7z.exe / 7zg.exe (embedded in GalteRo's resources): runs Debian's 7z
 * (package p7zip-full) with the same arguments, passes its output through and exits with its
 * exit code.
 */
using System;
using System.Diagnostics;
using System.Linq;

namespace SeteZip
{
    static class Program
    {
        static int Main(string[] args)
        {
            var info = new ProcessStartInfo("7z", string.Join(" ", args.Select(Aspas)))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            try
            {
                using (Process p = Process.Start(info))
                {
                    p.ErrorDataReceived += (s, e) => { if (e.Data != null) Console.Error.WriteLine(e.Data); };
                    p.BeginErrorReadLine();
                    string linha;
                    while ((linha = p.StandardOutput.ReadLine()) != null)
                        Console.WriteLine(linha);
                    p.WaitForExit();
                    return p.ExitCode;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("7z: " + ex.Message);
                return 2;
            }
        }

        static string Aspas(string a) => "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }
}

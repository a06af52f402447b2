/*
 * Installs or deletes a Windows service by running sc.exe, and reports success from its exit code.
 */
using System;
using System.Diagnostics;

namespace GalteRo
{
    /// <summary>
    /// Instala e remove serviços do Windows pelo sc.exe
    /// </summary>
    public class InstaladorServico
    {
        public bool InstallService(string exe, string nome, string nomeExibicao, bool automatico)
        {
            // sc.exe expects a space after each option's equals sign, as in "start= auto". The
            // auto setting starts the service with Windows; demand starts it only on request.
            return Sc("create \"" + nome + "\" binPath= \"" + exe + "\" DisplayName= \"" + nomeExibicao + "\" start= " + (automatico ? "auto" : "demand"));
        }

        public bool UnInstallService(string nome)
        {
            return Sc("delete \"" + nome + "\"");
        }

        private static bool Sc(string argumentos)
        {
            try
            {
                // Runs sc.exe hidden and blocks until it exits. Only exit code 0 counts as
                // success; if the process cannot be started, the error is logged and false is
                // returned.
                using (Process p = Process.Start(new ProcessStartInfo("sc.exe", argumentos) { UseShellExecute = false, CreateNoWindow = true }))
                {
                    p.WaitForExit();
                    return p.ExitCode == 0;
                }
            }
            catch (Exception ex)
            {
                TLog.Add("sc.exe " + argumentos + ": " + ex.Message, "ERRO");
                return false;
            }
        }
    }
}

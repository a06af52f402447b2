/*
 * Checks, installs, updates, starts and stops the Windows service MiviTorSrv, whose executable is
 * embedded in the app's resources. Atualizavel writes the embedded executable to a temp file and
 * compares its file version with the one on disk. Atualizar acts on that result: it writes the
 * embedded file beside the app, builds a batch script and runs it elevated after the user
 * confirms. The script stops the service if it was running, copies executables and DLLs, and
 * restarts it. All status methods share one cached ServiceController, which Instalado refreshes.
 */
using Evvalix;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Windows.Forms;
using GalteRo.Properties;

namespace GalteRo
{
  public static class ControleServico
  {
    /// <summary>
    /// Cached controller set by Instalado; null means the service was not found at the last lookup,
    /// and Rodando, Start and Stop read it.
    /// </summary>
    private static ServiceController servico = null;

    private static string ServiçoExeDestino = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PriteTo", "MiviTor", "MiviTorSvc.exe");

    /// <summary>
    /// Service executable in the app's startup folder, used for the version check and for
    /// installation.
    /// </summary>
    private static string ServiçoExe = Path.Combine(Application.StartupPath, "MiviTorSvc.exe");

    public static TipoAtualizavel Atualizavel(out string mensagem)
    {
      // A missing executable counts as updatable, so Atualizar goes on to write and copy it.
      if (!File.Exists(ServiçoExe))
      {
        mensagem = "Serviço não instalado";
        return TipoAtualizavel.Sim;
      }

      String temp = Path.GetTempFileName();
      String VersaoEmbutido = "";
      String VersaoInstalada = "";
      try
      {
        // FileVersionInfo only reads files on disk, so the embedded bytes are written to a temp
        // file first.
        File.WriteAllBytes(temp, Resources.MiviTorSvc);
        VersaoEmbutido = FileVersionInfo.GetVersionInfo(temp).FileVersion;
        File.Delete(temp);
      }
      catch (Exception ex)
      {
        mensagem = "Erro na verificação da versão do arquivo de serviço embutido: " + ex.Message;
        TLog.Erro(mensagem);
        return TipoAtualizavel.Erro;
      }
      try
      {
        VersaoInstalada = FileVersionInfo.GetVersionInfo(ServiçoExe).FileVersion;
        // The versions are compared part by part as numbers. Installed newer or equal both return
        // Não, so only an older installed version reaches Sim below.
        int comparacao = new Version(VersaoInstalada).CompareTo(new Version(VersaoEmbutido));
        if (comparacao > 0)
        {
          mensagem = "Versão atual do serviço [" + VersaoEmbutido + "] OK";
          return TipoAtualizavel.Não;
        }
        else if (comparacao == 0)
        {
          mensagem = "Versão atual do serviço [" + VersaoEmbutido + "] já está atualizada";
          return TipoAtualizavel.Não;
        }
      }
      catch (Exception ex)
      {
        mensagem = "Erro na verificação da versão do arquivo de serviço instalado em " + ServiçoExe + ": " + ex.Message;
        TLog.Add(mensagem, "ERRO");
        return TipoAtualizavel.Erro;
      }

      mensagem = "Serviço atualizável em " + ServiçoExe + " [" + VersaoInstalada + " -> " + VersaoEmbutido + "]";
      return TipoAtualizavel.Sim;
    }

    private static bool AtualizarArquivo(String origem, String destino)
    {
      if (!File.Exists(origem)) return false;
      // When the file names differ, destino must be an existing folder, and the source name is
      // appended to it; otherwise the call fails without copying.
      if (!Path.GetFileName(origem).Equals(Path.GetFileName(destino), StringComparison.InvariantCultureIgnoreCase))
      {
        if (Directory.Exists(destino))
          destino = Path.Combine(destino, Path.GetFileName(origem));
        else
          return false;
      }
      bool copiar = !File.Exists(destino);

      if (!copiar)
      {
        FileInfo ori = new FileInfo(origem);
        FileInfo dest = new FileInfo(destino);
        // A copy is needed when the sizes differ or the source was written later; otherwise it
        // falls back to comparing file versions.
        copiar = ori.Length != dest.Length || ori.LastWriteTime > dest.LastWriteTime;
        if (!copiar)
        {
          FileVersionInfo verOri = FileVersionInfo.GetVersionInfo(origem);
          FileVersionInfo verDest = FileVersionInfo.GetVersionInfo(destino);
          copiar = verOri.FileVersion.CompareTo(verDest.FileVersion) > 0;
        }
      }
      // True when no copy was needed or the copy succeeded.
      return !copiar || Funcoes.TryCopy(origem, destino);
    }

    private static bool AtualizarArquivos()
    {
      String exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MiviTor.exe");
      if (!File.Exists(exe)) return false;

      String dest = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PriteTo", "MiviTor");
      String[] arquivos = Directory.GetFiles(Path.GetDirectoryName(exe), "*.dll", SearchOption.AllDirectories);
      int erros = 0;

      for (int i = 0; i < arquivos.Length; i++)
      {
        // Swaps the app folder prefix for the common-data folder, keeping subfolders, e.g.
        // <app>\x64\a.dll becomes <dest>\x64\a.dll.
        String dll_destino = arquivos[i].Replace(Path.GetDirectoryName(exe), dest);
        if (!Directory.Exists(Path.GetDirectoryName(dll_destino)) && !Funcoes.CriaPasta(Path.GetDirectoryName(dll_destino)))
          erros++;
        else if (!AtualizarArquivo(arquivos[i], dll_destino))
          erros++;
      }
      // True only if every DLL was present or copied and every needed folder was created.
      return erros == 0;
    }

    public static Boolean Atualizar(out string mensagem)
    {
      TipoAtualizavel val = Atualizavel(out mensagem);
      // Não means nothing to do and counts as success; the message from Atualizavel is kept.
      if (val == TipoAtualizavel.Não) return true;
      if (val == TipoAtualizavel.Erro) return false;

      mensagem += "\n";
      String path = AppDomain.CurrentDomain.BaseDirectory;

      // Grava versão embutida no arquivo do app
      String path_arquivo = Path.Combine(path, Path.GetFileName(ServiçoExe));
      try
      {
        Funcoes.TryDelete(path_arquivo);
        // Puts the embedded executable in the app folder so the script's xcopy of *.exe carries it
        // to the target folder.
        File.WriteAllBytes(path_arquivo, Resources.MiviTorSvc);
      }
      catch (Exception ex)
      {
        mensagem += "Erro na gravação do arquivo: " + ex.Message + "\n";
        TLog.Add(mensagem, "ERRO");
        return false;
      }

      // Refreshes the cached controller so Rodando reads the current status rather than an earlier
      // snapshot.
      Instalado();
      bool pararAntesServico = Rodando();

      String output = Path.Combine(MiviTor.pathBase, "instalar_servico.txt");
      // The script first deletes the old log file, then starts a new one; every later step appends
      // its console output to it.
      String cmd = "@echo off\r\ntitle Atualizacao do Servico MiviTor \r\necho Aguarde...\r\ndel /q \"" + output + "\"\r\necho Atualizando servico MIVITOR > \"" + output + "\"\r\n";
      if (pararAntesServico)
      {
        // The service is stopped only if it was running, so the executable it locks can be deleted
        // and replaced.
        cmd += "\r\necho Parando servico MIVITOR\r\nnet stop mivitorsrv >> \"" + output + "\"\r\n ";
      }
      // xcopy /D copies only files newer than the ones at the target, /E includes subfolders and
      // /Y skips overwrite prompts.
      cmd += "del /q \"" + ServiçoExeDestino + "\"\r\necho Copiando arquivos...\r\nxcopy /D /E /Y \"" + path + "*.exe\" \"" + MiviTor.pathBase + "\" >> \"" + output + "\"\r\nxcopy /D /E /Y \"" + path + "*.dll\" \"" + MiviTor.pathBase + "\" >> \"" + output + "\"\r\n\r\n";

      // Restarts the service only if it was stopped above; a stopped service stays stopped.
      if (pararAntesServico)
        cmd += "\r\necho Reiniciando servico MIVITOR\r\nnet start mivitorsrv >> \"" + output + "\"";

      String filename = Path.Combine(MiviTor.pathBase, "instalar_servico.cmd");
      try
      {
        File.WriteAllText(filename, cmd);
      }
      catch (Exception ex)
      {
        mensagem += "Erro na criação do script " + ex.Message;
        TLog.Add(mensagem, "ERRO");
        return false;
      }

      if (!Funcoes.Sim("A operação de atualização do serviço necessita da autorização de um usuário administrador.\r\n" +
        "Se você continuar, serão solicitadas as credencias de um usuário administrador e sua senha.\r\n" +
        "\r\nDeseja continuar?", null, false))
      {
        mensagem += "Usuário desistiu da atualização.";
        return false;
      }
      // The runas verb asks Windows for elevation, and it works only with UseShellExecute set to
      // true.
      ProcessStartInfo startInfo = new ProcessStartInfo(filename)
      {
        UseShellExecute = true,
        Verb = "runas"
      };

      try
      {
        Process p = new Process() { StartInfo = startInfo };
        p.Start();
        // Blocks until the script ends, so the log file is complete when it is read.
        p.WaitForExit();
        if (File.Exists(output))
        {
          // Code page 437 is an OEM console encoding, matching the redirected cmd output.
          String s = File.ReadAllText(output, System.Text.Encoding.GetEncoding(437));
          mensagem += "\n" + s + "\n";
        }
      }
      catch (System.ComponentModel.Win32Exception ex)
      {
        // 1223 is the Win32 "operation cancelled" code, which Process.Start raises when the
        // elevation prompt is declined; any other Win32 error is rethrown.
        if (ex.NativeErrorCode == 1223)
        {
          mensagem += "Usuário administrador não autorizou atualização.";
          TLog.Add(mensagem, "ERRO UPDATE");
          return false;
        }
        else throw;
      }
      catch (Exception ex)
      {
        mensagem += "Erro na execução do script " + ex.Message;
        TLog.Add(mensagem, "ERRO UPDATE");
        return false;
      }

      mensagem += "\nServiço instalado com sucesso\n";

      TLog.Add(mensagem, "UPDATE");
      return true;
    }

    /// <summary>
    /// Retorna verdadeiro se serviço está desinstalado
    /// </summary>
    /// <returns></returns>
    public static bool Desinstalar()
    {
      // Already absent counts as success.
      if (!Instalado()) return true;
      InstaladorServico i = new InstaladorServico();
      return i.UnInstallService("MiviTorSrv");
    }

    /// <summary>
    /// Retorna verdadeiro se serviço está instalado
    /// </summary>
    public static Boolean Instalado()
    {
      // GetServices lists every service; the name match is case-sensitive, and the result is
      // stored for the other methods.
      servico = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == "MiviTorSrv");
      return (servico != null);
    }

    /// <summary>
    /// Instala o Serviço
    /// </summary>
    public static bool Instalar()
    {
      if (Instalado()) return true;
      InstaladorServico i = new InstaladorServico();
      // Checks Instalado again, so success also means the service now appears in the list, and the
      // cache is refreshed.
      return i.InstallService(ServiçoExe, "MiviTorSrv", "Time Backup Service", true) && Instalado();
    }

    public static bool Rodando()
    {
      if (servico == null)
      {
        if (!Instalado()) return false;
      }
      // Pending start or continue states count as running; the status is the one captured when the
      // controller was cached.
      return (servico.Status == ServiceControllerStatus.Running ||
              servico.Status == ServiceControllerStatus.ContinuePending ||
              servico.Status == ServiceControllerStatus.StartPending);
    }

    public static bool Start()
    {
      if (Rodando()) return true;
      // Rodando was false, and a null cache here means the service is not installed.
      if (servico == null) return false;
      try
      {
        // Start sends the request and returns without waiting for the Running state.
        servico.Start();
        return true;
      }
      catch (Exception ex)
      {
        TLog.Add("START SERVICO: " + ex.Message, "ERRO");
        return false;
      }
    }

    public static bool Stop()
    {
      if (!Rodando()) return true;
      // A stopped or missing service already meets the goal, so it counts as success.
      if (servico == null) return true;
      try
      {
        // Stop sends the request without waiting; any error returns false without being logged.
        servico.Stop();
        return true;
      }
      catch
      {
        return false;
      }
    }
  }
}

/*
 * Packs a list of files into a 7z archive and unpacks archives by running the 7-Zip programs kept
 * in the application's base folder, writing them there from embedded resources when they are
 * absent. Compactar and the path-based Extrair both call VerificarBinarios first. They then build
 * a command line, start 7z.exe or 7zg.exe depending on the GUI flag, and poll until the process
 * exits. The exit code goes through Mensagem7Zip, which gives a message, a success flag and a
 * Retorno7Zip value. The byte-array Extrair writes its data to a temporary file and hands that
 * path to the path-based overload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Diagnostics;
using Evvalix;

namespace GalteRo
{

  public static class SevenZip
  {

      public static bool Extrair(byte[] dados, string pastaDestino, out string mensagem, bool GUI, out Retorno7Zip retorno7Zip)
      {
          // GetTempFileName creates an empty file on disk, which WriteAllBytes then overwrites
          // with the archive bytes.
          string tempFile = Path.GetTempFileName();
          bool ret = false;
          mensagem = "Extrair";
          retorno7Zip = Retorno7Zip.BackupErro;

          try
          {
              File.WriteAllBytes(tempFile, dados);
              ret = Extrair(tempFile, pastaDestino, out mensagem, GUI, out retorno7Zip);
              if(File.Exists(tempFile))
              {
                  File.Delete(tempFile);
              }
          }
          catch (Exception ex)
          {
              // On an exception ret stays false, and the message carries the exception text
              // instead of a 7-Zip result.
              mensagem = "Erro ao extrair: " + ex.Message;
              File.Delete(tempFile);

          }

          return ret;
      }

      public static bool Extrair(string arquivo, string pastaDestino, out string mensagem, bool GUI, out Retorno7Zip retorno7Zip)
      {
          TLog.Add(arquivo, "EXTRACT");

          // These defaults are what the caller receives when VerificarBinarios fails and the
          // method returns early.
          mensagem = "Erro na extração de binários 7Z";
          retorno7Zip = Retorno7Zip.ErroNaoIdentificado;

          if(!VerificarBinarios(false))
          {
              return false;
          }


          // e extracts without the stored folder paths, -o sets the output folder, -r recurses and
          // -aoa overwrites existing files without asking; the quotes allow spaces in both paths.
          string args = @" e ""{0}"" -t7z ""-o{1}"" -r -aoa";
          args = String.Format(args, arquivo, pastaDestino);

          // 7zg.exe shows 7-Zip's own progress window and 7z.exe is the console version; both are
          // expected in the base folder, where VerificarBinarios writes them.
          string executavel = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, GUI == true ? "7zg.exe" : "7z.exe");

          TLog.Add(executavel + @" " + args, "EXTRACT");

          ProcessStartInfo info = new ProcessStartInfo(executavel, args);
          info.UseShellExecute = true;

          Process process = Process.Start(info);

          // Polls every 100 ms and blocks the calling thread until 7-Zip exits, because ExitCode
          // can only be read after exit.
          while (!process.HasExited)
          {
              System.Threading.Thread.Sleep(100);
          }
          bool ret = false;
          bool CodigoNaoIdent = false;
          mensagem = Mensagem7Zip(process.ExitCode, ref ret, ref CodigoNaoIdent);

          // The listed codes (0, 1, 2, 7, 8, 255) are cast by number to Retorno7Zip; any other
          // code, such as 3, becomes ErroNaoIdentificado.
          retorno7Zip = CodigoNaoIdent == false ? (Retorno7Zip)process.ExitCode : Retorno7Zip.ErroNaoIdentificado;
          process.Close();

          TLog.Add(mensagem, ret == true ? "EXTRACT" : "ERRO");

          if (GUI)
          {
              if (ret == true)
              {
                  Funcoes.Mensagem(mensagem, null);
              }
              else
              {
                  Funcoes.Erro(mensagem, null, null);
              }
          }

          return ret;

      }

      /// <summary>
      /// Both refs are reset first, so a caller's earlier values never leak through; ret is true
      /// only for 0 and 1, and 1 means the run finished with non-fatal errors.
      /// </summary>
      private static string Mensagem7Zip(int CodigoRetorno, ref bool ret, ref bool CodigoNaoIdent)
      {
          ret = false;
          CodigoNaoIdent = false;
          switch (CodigoRetorno)
          {
              case 0: { ret = true;  return "Backup concluído com sucesso!"; }
              case 1: { ret = true;  return "Backup concluído com sucesso (incluindo erros não-fatais)"; }
              case 2: { return "Backup com erro na execução (erro fatal)"; }
              case 7: { return "Erro de linha de comando! Comunique o suporte Velora"; }
              case 8: { return "Memória não é suficiente para a operação"; }
              case 255: { return "Usuário interrompeu o processo!"; }
              default: {CodigoNaoIdent = true; return "Código de retorno não identificado (" + CodigoRetorno.ToString() + ")"; }
          }
      }



      public static bool Compactar(string arquivo,  List<string> arquivos, bool GUI, out string mensagem, out Retorno7Zip retorno7Zip)
      {
          
          TLog.Add(arquivo, "COMPACTAR");

          mensagem = "Erro na extração de binários 7Z";
          retorno7Zip = Retorno7Zip.ErroNaoIdentificado;

          if (!VerificarBinarios(false))
          {
              return false;
          }

          // The list file sits next to the archive, so D:\bkp\dados.7z gives D:\bkp\dados.txt; an
          // existing file with that name is overwritten and later deleted.
          string newFile = Path.ChangeExtension(arquivo, "txt");

          try
          {
              using (StreamWriter file = File.CreateText(newFile))
              {
                  for(int i = 0; i < arquivos.Count; i++)
                  {
                      file.WriteLine(arquivos[i]);
                  }
                  file.Close();
              }
          }

          catch (Exception ex)
          {
              mensagem = "Erro na criação da lista de arquivos em " + newFile + ": " + ex.Message;
              TLog.Add(mensagem, "ERRO BACKUP");
              return false;
          }


          // a adds to the archive and -bso1/-bse1/-bsp1 send output, errors and progress to
          // stdout. -spf keeps full paths, -m0=lzma2 picks LZMA2, and -ir@ recursively includes
          // every path listed in the text file.
          string args = @" a  -bso1 -bse1 -bsp1 -spf -m0=lzma2 ""{0}"" ""-ir@{1}""";
          args = String.Format(args, arquivo, newFile);

          string executavel = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, GUI == true ? "7zg.exe" : "7z.exe");

          ProcessStartInfo info = new ProcessStartInfo(executavel, args);
          // Stream redirection requires UseShellExecute to be false, so it is set up only for the
          // console run.
          info.UseShellExecute = GUI;
          if(!GUI) 
          {
              info.RedirectStandardError = true;
              info.RedirectStandardInput = true;
              info.RedirectStandardOutput = true;
              info.CreateNoWindow = true;
              info.ErrorDialog = false;
              info.WindowStyle = ProcessWindowStyle.Hidden;
          }

          Process process = Process.Start(info);


          StringBuilder sb = new StringBuilder();
          if (!GUI)
          {
              // Stdout is read to the end before waiting for exit, so 7-Zip cannot stall on a full
              // pipe; with -bse1, errors arrive there too.
              while (!process.StandardOutput.EndOfStream)
              {
                  sb.AppendLine(process.StandardOutput.ReadLine());
              }
          }
          TLog.Add(executavel + @" " + args + "\n" + sb.ToString(), "INFO");
          

          while (!process.HasExited)
          {
              System.Threading.Thread.Sleep(100);
          }

          // Deleting the list is best effort, and a failure here does not change the backup
          // result.
          try
          {
              File.Delete(newFile);
          }
          catch
          {

          }
          
          string msg = "";
          bool ret = false;
          bool CodigoNaoIdent = false;

          msg = Mensagem7Zip(process.ExitCode, ref ret, ref CodigoNaoIdent);

          retorno7Zip = CodigoNaoIdent == false ? (Retorno7Zip)process.ExitCode : Retorno7Zip.ErroNaoIdentificado;
          process.Close();

          mensagem = msg;
          // The captured output is logged only on failure, for diagnosis; in GUI mode it is empty.
          TLog.Add(msg + (ret == true ? "" : "\n" + sb.ToString()), ret == true ? "BACKUP OK" : "BACKUP ERRO");

          return ret;
      }

      /// <summary>
      /// Writes an embedded binary when it is missing, or always when reinstalar is true, deleting
      /// any existing copy first; if writing fails, it logs the error and returns false.
      /// </summary>
      private static bool VerificarBinario(string nome, byte[] resource, bool reinstalar)
      {
          string bin = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, nome);
          if (!System.IO.File.Exists(bin) || reinstalar == true)
          {
              try
              {
                  if (System.IO.File.Exists(bin))
                  {
                      System.IO.File.Delete(bin);
                  }

                  File.WriteAllBytes(bin, resource);
              }
              catch (Exception ex)
              {
                  TLog.Add("ERRO EXTRAÇÃO BINÁRIOS: " + ex.Message, "ERRO");
                  return false;
              }
          }

          return true;
      }

      public static bool VerificarBinarios(bool reinstalar)
      {


          // && stops at the first failure, so the remaining files are not written.
          return VerificarBinario("7z.exe", GalteRo.Properties.Resources._7zExe, reinstalar) &&
                 VerificarBinario("7zg.exe", GalteRo.Properties.Resources._7zgExe, reinstalar) &&
                 VerificarBinario("7z.dll", GalteRo.Properties.Resources._7zDll, reinstalar);
      }
  }
}

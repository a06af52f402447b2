/*
 * Shared SQLite plumbing for the lookup subclasses. Each database type gets its own file and log
 * under the common application data folder, and its connection is kept in a dictionary. InitDB
 * points the single protected _conn at the requested type's connection. The first time, it opens
 * that connection, checks its integrity and runs the creation SQL, so subclasses must call InitDB
 * right before using _conn. Log appends to the log of the type most recently initialised, and
 * DownloadString fetches the text used by the subclasses' web lookups.
 */
using System;
using System.Data;
using System.Text;
using System.IO;
using System.Net;
using System.Windows.Forms;
using System.Data.SQLite;

namespace MiviRo
{
    public class Time_DBClass
    {
        /// <summary>
        /// Shared by every subclass: it holds whichever connection the latest InitDB selected,
        /// which may be a closed one after a failed call.
        /// </summary>
        protected static SQLiteConnection _conn;
        private static readonly System.Collections.Generic.Dictionary<string, SQLiteConnection> conexoes = new System.Collections.Generic.Dictionary<string, SQLiteConnection>();
        public static string UltimoErro { get; protected set; } = "";

        
        /// <summary>
        /// The log and database paths also follow the latest InitDB call, whatever its type.
        /// </summary>
        private static string LogFile;
        private static string DBFile;

        protected static bool InitDB(string tipoDB, string SQLinit)
        {
            UltimoErro = "";
            // TryGetValue sets _conn to null when the type has no cached connection, which makes
            // the code below build a new one.
            conexoes.TryGetValue(tipoDB, out _conn); // cada tipoDB (CEP, IBPT) tem seu próprio arquivo e conexão
            if (_conn != null)
                return true;

            string pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PriteTo", tipoDB.ToUpperInvariant());
            bool erro = false;
            string msgErro = "";


            if (!Directory.Exists(pasta))
            {
                try
                {
                    Directory.CreateDirectory(pasta);
                    Log("* Pasta criada " + pasta);
                }
                catch
                {
                    msgErro = "Pasta "+ pasta+ " não existente ou acessível.";
                    UltimoErro = msgErro;
                    erro = true;
                }
            }
            DBFile = Path.Combine(pasta, tipoDB.ToLowerInvariant() + ".db");
            // ChangeExtension turns cep.db into cep.yyyyMMdd.log, giving one log per day for each
            // type.
            LogFile = Path.ChangeExtension(DBFile, DateTime.Now.ToString("yyyyMMdd") + ".log");
            DeleteOldLogs();

            // The paths are set before this return, so later Log calls still go to this type's
            // folder.
            if (erro) return false;

            if (_conn == null)
                conexoes[tipoDB] = _conn = new SQLiteConnection("Data Source=" + DBFile + "; Version=3; BinaryGUID=False;");
            if (_conn.State != ConnectionState.Closed && _conn.State != ConnectionState.Broken) return true;

            try
            {
                _conn.Open();
                using (SQLiteCommand cmd = _conn.CreateCommand())
                {
                    // integrity_check returns the single text "ok" for a sound file; anything else
                    // stops the creation SQL from running.
                    cmd.CommandText = "PRAGMA integrity_check";
                    try
                    {
                        object o = cmd.ExecuteScalar();
                        if (o == null)
                        {
                            erro = true;
                            msgErro = "Erro na consulta de integridade no arquivo " + DBFile; 
                        }
                        else if (o.ToString().ToUpper() != "OK")
                        {
                            erro = true;
                            msgErro = "Erro de integridade";
                            Log("Erro de integridade: " + o.ToString());
                        }
                        else
                        {
                            cmd.CommandText = SQLinit;
                            cmd.ExecuteNonQuery();
                        }
                    }
                    catch (Exception ex)
                    {
                        erro = true;
                        msgErro = "Erro de execução SQLITE:" + ex.Message;
                    }
                }
            }
            catch (Exception ex)
            {
                erro = true;
                msgErro = "Erro na conexão com " + DBFile + ": " + ex.Message;

            }
            if (erro)
            {
                UltimoErro = msgErro;
                conexoes.Remove(tipoDB); // a próxima chamada abre e verifica de novo
                _conn.Close();
            }
            return !erro;
        }

        /// <summary>
        /// Every failure is swallowed, including an unset LogFile, so logging never throws. The
        /// console line is written only if the file append succeeded.
        /// </summary>
        protected static void Log(string Mensagem)
        {
            try
            {
                using (var w = File.AppendText(LogFile))
                {
                    w.WriteLine(DateTime.Now.ToString("s") + " " + Mensagem);
                }
                Console.WriteLine(Mensagem);
            }
            catch
            {
            }
        }

        protected static void DeleteOldLogs()
        {
            if (string.IsNullOrEmpty(LogFile) || !Directory.Exists(Path.GetDirectoryName(LogFile))) return;
            Log("Delete OLD LOGS");
            string[] arquivos = Directory.GetFiles(Path.GetDirectoryName(LogFile), "*.log");
            // Keeps the last ten .log files in the order GetFiles returns them, so with 13 files
            // the first 3 are deleted.
            for (int i = 0; i < arquivos.Length - 10; i++)
            {
                try
                {
                    File.Delete(arquivos[i]); Log("  " + arquivos[i]);
                }
                catch (Exception ex)
                {
                    Log("  " + arquivos[i] + " ERRO " + ex.Message);
                }
            }
            Log("END DELETE");
        }

 
        /// <summary>
        /// Returns false on any download error. The text is re-encoded from UTF-8 into code page
        /// 1252 and back, so characters that code page lacks are replaced while all others come
        /// back unchanged.
        /// </summary>
        protected static bool DownloadString(string url, out string retorno)
        {
            retorno = "";
            using (var wc = new WebClient())
            {
                // This line is written before the attempt, so it appears even when the download
                // then fails.
                Log("Download URL OK: " + url);
                try
                {
                    wc.Encoding = Encoding.UTF8;
                    retorno = wc.DownloadString(url);
                    Encoding utf8 = Encoding.UTF8;
                    Encoding lat1 = Encoding.GetEncoding(1252);
                    byte[] OriginalBytes = utf8.GetBytes(retorno);
                    byte[] ConvertedBytes = Encoding.Convert(utf8, lat1, OriginalBytes);
                    retorno = lat1.GetString(ConvertedBytes);


                    return true;
                }
                catch (Exception ex)
                {
                    Log("Download URL ERRO (" + ex.Message + "): " + url);
                }
            }
            return false;
        }
    }
}

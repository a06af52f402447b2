/*
 * Copies the live SQLite database to a new file in a destination folder, using the SQLite online
 * backup API over the shared connection from Conexao. On success it also prunes old rows and
 * compacts the live database, showing a progress window while it works. The outcome is kept in
 * static fields, so UltimoDestino, UltimoBackup, UltimoSucesso and UltimoErro always describe the
 * most recent call only.
 */
using Evvalix.Extensões;
using System;
using System.Data.SQLite;
using System.Windows.Forms;

namespace Evvalix
{
    public class BackupDB
    {
        public delegate void CallbackBackupHandler(BackupArgs args);

        static DateTime inicioBackup;
        static string _ultimoDestino;
        static DateTime _ultimoBackup;
        static bool _ultimoSucesso;
        static string _ultimoErro;
        public static string UltimoDestino { get => _ultimoDestino; }
        public static DateTime UltimoBackup { get => _ultimoBackup; }
        public static bool UltimoSucesso { get => _ultimoSucesso; }
        public static string UltimoErro { get => _ultimoErro; }

        public static bool DoBackup(string PastaDestino)
        {
            // The file name is BKP plus the current time down to the minute in yyyyMMddHHmm form,
            // so two backups started in the same minute into the same folder produce the same
            // path.
            string destino = System.IO.Path.Combine(PastaDestino, "BKP" + DateTime.Now.ToString("yyyyMMddHHmm") + ".sqlite");
            // Status is set before any step can fail, with success false, so every early return
            // leaves UltimoSucesso false and UltimoDestino pointing at the intended file.
            _ultimoBackup = DateTime.Now;
            _ultimoDestino = destino;
            _ultimoSucesso = false;
            if (!Funcoes.CriaPasta(PastaDestino))
            {
                Log.Add("FALHA NO BACKUP: PASTA DESTINO NÃO FOI CRIADA EM " + destino, "DB");
                return false; // Falhou em criar a pasta destino
            }
            if (!Conexao.AbrirConexao()) return false;
            bool ret = false;
            string DBConn = "Data Source=" + destino + "; Version=3; BinaryGUID=False; ";
            using (SQLiteConnection _connDest = new SQLiteConnection(DBConn))
            {
                try
                {
                    _connDest.Open();
                    inicioBackup = DateTime.Now;
                    // Copies the main database of the shared connection into the main database of
                    // the new file, one page per step, calling CallBackBackup between steps; its
                    // true return lets the copy continue.
                    Conexao.Conn.BackupDatabase(_connDest, "main", "main", 1, new SQLiteBackupCallback(CallBackBackup), 0);
                    _ultimoErro = "";
                    ret = true;
                }
                catch (Exception ex)
                {
                    Log.Add("FALHA NO BACKUP PARA " + destino + " : " + ex.Message, "DB");
                    _ultimoErro = ex.Message;
                    ret = false;
                }
            }
            _ultimoSucesso = ret;
            if (ret) // Backup concluído: limpa e compacta a base
            {
                Log.Debug("BackupDB Limpeza de tabelas");
                WWindow w = new WWindow("Limpeza de registros antigos", WWindow.Tipo.Normal, null, 3);
                // Cleanup runs only after a successful copy; if the transaction cannot be opened
                // within 2000 ms the pruning is skipped, but DoBackup still returns true.
                if (Conexao.BeginTransaction("Limpeza", 2000)) // Para deixar a base mais enxuta, os ESTOQUES anteriores à última data de movimento são excluídos
                {
                    object dt;
                    w.SetProgresso(1, "Estoques anteriores...");
                    if (DB.QueryScalar("SELECT MAX(DATE(DATMOV)) FROM PRODUTOESTOQUE", out dt) > 0)
                    {
                        // Only stock rows dated on the latest movement day survive; DATE()
                        // compares by day and ignores the time.
                        int del = DB.ExecData("DELETE FROM PRODUTOESTOQUE WHERE DATE(DATMOV)<@dat", new ParametrosSQL("@dat", dt.ToString()));
                        Log.Debug($"BackupDB: {del} removidos de PRODUTOESTOQUE anteriores a {dt}");
                    }
                    w.SetProgresso(2, "Arquivos de troca...");
                    // Apaga os ARQUIVOS com mais de 15 dias anteriores ao último criado
                    if (DB.QueryScalar("SELECT MAX(DATE(DATCRI)) FROM ARQUIVO", out dt) > 0)
                    {
                        DateTime dat = dt.ToString().ToDateTime();
                        if (dat > DateTime.MinValue)
                        {
                            // The cutoff is 15 days before the newest creation day, formatted
                            // yyyy-MM-dd to match DATE() text; with a newest day of the 20th, rows
                            // before the 5th are deleted.
                            int del = DB.ExecData("DELETE FROM ARQUIVO WHERE DATE(DATCRI)<@dat", new ParametrosSQL("@dat", dat.AddDays(-15).ToString("yyyy-MM-dd")));
                            Log.Debug($"BackupDB: {del} removidos de ARQUIVO anteriores a {dt}");
                        }
                    }
                    w.SetProgresso(3, "Compactação da base de dados...");
                    // VACUUM is run only after the commit, since SQLite refuses VACUUM inside an
                    // open transaction; on commit failure the pending deletions are rolled back.
                    if (Conexao.CommitTransaction())
                    {
                        // Compacta o db deixando-o limpo
                        if (DB.ExecData("VACUUM;") < 0)
                            Log.Debug("!BackupDB: VACUUM FALHOU");
                        else
                            Log.Debug("BackupDB: VACUUM OK");
                    }
                    else
                    {
                        Log.Debug("!BackupDB: COMMIT FALHOU");
                        Conexao.RollbackTransaction();
                    }
                }
                WWindow.Close(ref w);
            }
            return ret;
        }

        static bool CallBackBackup(SQLiteConnection source, string sourceName, SQLiteConnection destination, string destinationName, int pages, int remainingPages, int totalPages, bool retry)
        {
            return true;
        }

    }

    public class BackupArgs : EventArgs
    {
        public int Pages;
        public int remaindPages;
        public int totalPages;
        public TimeSpan TempoBackup;
        public TimeSpan TempoTotal;
    }
}

/*
 * Keeps the program's one shared SQLite connection to db.sqlite in the application folder, plus at
 * most one pending transaction, all in static fields. AbrirConexao lazily creates and opens the
 * connection and checks integrity on a fresh open; DB's helpers call it before every command, so
 * it is also the reconnect path. BeginTransaction retries until a timeout, and commit or rollback
 * clear the stored transaction so a new one can begin. Every operation reports through SetStatus
 * into Sucesso and Mensagem, and the connection is closed when the process exits.
 */
using System;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Evvalix
{
    public class Conexao
    {

        static SQLiteConnection _conn;
        static string _mensagem = "";
        public static bool Aberta
        {
            // State 0 is ConnectionState.Closed, so the connection counts as open in any state
            // that is neither Closed nor Broken.
            get => (_conn != null && _conn.State != 0 && _conn.State != System.Data.ConnectionState.Broken);
            set
            {
                if (value && !Aberta)
                    AbrirConexao();
                else if (Aberta && !value)
                    FecharConexao();
            }
        }
        public static SQLiteConnection Conn { get => _conn; }
        public static bool ErroHash { get; private set; }
        public static string Mensagem { get => _mensagem; }
        static bool _sucesso;
        public static bool Sucesso { get => _sucesso; }

        static SQLiteTransaction _trans;
        /// <summary>
        /// O caminho (path) para o banco de dados
        /// </summary>
        static string DBFile = Path.Combine(Base.AppPath, "db.sqlite");

        static Conexao()
        {
            AppDomain.CurrentDomain.ProcessExit += Conexao_Destructor;
            // SharedFlags is process-wide, so LogAll applies to every SQLiteConnection created
            // afterwards, including the backup target connection.
            SQLiteConnection.SharedFlags = SQLiteConnectionFlags.LogAll;
        }

        public static bool AbrirConexao()
        {
            if (_conn == null)
            {
                // Cria a conexão com o banco de dados
                string DBConn = "Data Source=" + DBFile + "; Version=3; BinaryGUID=False; foreign_keys = ON; cache=shared; journal_mode=WAL;";
                _conn = new SQLiteConnection(DBConn);
                // The trace handler is attached only when the connection object is created, so
                // each executed statement is logged once through _conn_Trace.
                _conn.Trace += _conn_Trace;
            }
            // Se a conexão já está aberta, apenas retorna true
            if (_conn.State != 0 && _conn.State != System.Data.ConnectionState.Broken)
            {
                SetStatus(true, "Conexão com " + DBFile + " OK");
            }
            else
                // Do contrário, tenta abrir a conexão
                // Razões para não abrir a conexão podem ser: Arquivo não existe, Arquivo sem permissão, Arquivo corrompido...
                try
                {
                    // The integrity check runs only on this fresh-open path; if it fails, the
                    // connection stays open but the call returns false, and a later call finds it
                    // open and reports success without checking again.
                    _conn.Open();

                    // Testa se a base está íntegra
                    if (DB.QueryScalar("PRAGMA integrity_check", out object saida) < 1)
                    {
                        SetStatus(false, "Teste de integridade em " + DBFile + " não completado", true);
                    }                    
                    else if (saida.ToString().ToUpper() == "OK") // Todos os testes OK
                    {
                        SetStatus(true, "Conexão com " + DBFile + "OK [Integridade OK]");
                    }
                    else // Algum erro no integrity check
                        SetStatus(false, "Conexão com " + DBFile + "OK [Integridade " + saida + "]", true);
                }
                catch (Exception ex) // Falha na abertura do banco de dados
                {
                    SetStatus(false, "Erro na conexão com " + DBFile + ": " + ex.Message, true);
                }
            return _sucesso;
        }

        private static void _conn_Trace(object sender, TraceEventArgs e)
        {
            Log.Add(e.Statement, "DB");
        }

        public static bool BeginTransaction(string descricao, int timeout = 2000)
        {
            // Reset first so commit and rollback time only transactions opened here; a call that
            // finds a transaction already open also clears the start time, so that transaction's
            // duration is not logged.
            InicioTransacao = DateTime.MinValue;
            if (!AbrirConexao())
            {
                DescricaoTransacao = "";
                return false;
            }
            if (!Aberta)
            {
                DescricaoTransacao = "";
                return SetStatus(false, "Conexão não está aberta.");
            }
            // An open transaction is reused and reported as success, so nested callers share it
            // and the first commit or rollback ends it for all of them.
            if (_trans != null)
                return SetStatus(true, "Transação já está aberta.");
            // Faz o teste de Lock da base
            DescricaoTransacao = "";
            var t = new Stopwatch();
            t.Start();
            // The do-while tries at least once, then every 100 ms until the timeout passes; with
            // the default 2000 ms that is about 20 attempts, each failure logged.
            do
            {
                try
                {
                    _trans = _conn.BeginTransaction();
                    SetStatus(true, "Transação aberta.");
                    InicioTransacao = DateTime.Now;
                    DescricaoTransacao = descricao;
                }
                catch (Exception e)
                {
                    SetStatus(false, "Transação não foi aberta: " + e.Message, true);
                    _trans = null;
                }
                if (_sucesso)
                    return true;
                Thread.Sleep(100);
            } while (t.ElapsedMilliseconds < timeout);
            t.Stop();
            return _sucesso;
        }
        static DateTime InicioTransacao;
        static string DescricaoTransacao;
        public static bool CommitTransaction()
        {
            if (!Aberta)
                return SetStatus(false, "Conexão não está aberta.");
            // Unlike RollbackTransaction, committing with no open transaction reports failure.
            if (_trans == null)
                return SetStatus(false, "Transação não está aberta.");
            // Transação está aberta
            try
            {
                _trans.Commit();
                if (InicioTransacao > DateTime.MinValue) // Se é conhecido o tempo da transação: mostra no log se demorou mais de 1 segundo
                {
                    TimeSpan ts = DateTime.Now.Subtract(InicioTransacao);
                    if (ts.TotalSeconds > 1)
                        Log.Add("COMMIT TRANSACTION [" + DescricaoTransacao + "] = " + ts.TotalMilliseconds.ToString("N0") + "ms", "DB");
                    InicioTransacao = DateTime.MinValue;
                }
                // Clearing _trans lets BeginTransaction open a new one; on a commit exception it
                // stays set, so the caller can still roll back.
                _trans = null;
                return SetStatus(true, "Transação fechada.");
            }
            catch (Exception ex)
            {
                SetStatus(false, "Transação não foi fechada: " + ex.Message);
                Log.Add("!COMMIT TRANSACTION [" + DescricaoTransacao + "] = " + ex.Message, "DB");
            }
            return _sucesso;

        }

        /// <summary>
        /// After closing, the pools are cleared and a full garbage collection with finalizers is
        /// forced to release SQLite memory; with _conn null, the next AbrirConexao builds a fresh
        /// connection with its trace handler.
        /// </summary>
        public static void FecharConexao()
        {
            if (_conn != null && _conn.State != System.Data.ConnectionState.Closed)
                _conn.Close();
            // Libera pools
            SQLiteConnection.ClearAllPools();
            // Quero liberar a memória do SQLITE!!
            GC.Collect();
            GC.WaitForPendingFinalizers();
            _conn = null;
        }

        public static bool RollbackTransaction()
        {
            if (!Aberta)
                return SetStatus(false, "Conexão não está aberta.");
            // No open transaction counts as a successful rollback.
            if (_trans == null)
                return SetStatus(true, "Transação não está aberta.");
            // Transação está aberta
            try
            {
                _trans.Rollback();
                if (InicioTransacao > DateTime.MinValue) // Se é conhecido o tempo da transação: mostra no log se demorou mais de 1 segundo
                {
                    TimeSpan ts = DateTime.Now.Subtract(InicioTransacao);
                    if (ts.TotalSeconds > 1)
                        Log.Add("ROLLBACK TRANSACTION [" + DescricaoTransacao + "] = " + ts.TotalMilliseconds.ToString("N0") + "ms", "DB");
                    InicioTransacao = DateTime.MinValue;
                }

                _trans = null;
                return SetStatus(true, "Transação desfeita.");
            }
            catch (Exception ex)
            {
                SetStatus(false, "Transação não foi desfeita: " + ex.Message);
                Log.Add("!ROLLBACK TRANSACTION [" + DescricaoTransacao + "] = " + ex.Message, "DB");
            }
            return _sucesso;
        }

        public static bool TransacaoAberta()
        {
            return (_trans != null);
        }

        private static void Conexao_Destructor(object sender, EventArgs e)
        {
            FecharConexao();
        }

        /// <summary>
        /// Stores the outcome in Sucesso and Mensagem and logs it, with a leading ! on failure,
        /// only when log is set; it returns the success flag so callers can return it directly.
        /// </summary>
        private static bool SetStatus(bool sucesso, string mensagem, bool log = false)
        {
            _sucesso = sucesso;
            _mensagem = mensagem;
            if (log)
                Log.Add((sucesso ? "" : "!") + mensagem, "DB");
            return _sucesso;
        }

    }
}

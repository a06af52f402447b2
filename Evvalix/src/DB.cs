/*
 * Static helpers that run SQL on Conexao's shared connection. Every query or exec first calls
 * Conexao.AbrirConexao, builds a command, binds parameters from a ParametrosSQL dictionary or an
 * existing SQLiteParameterCollection, and records the outcome in the static Sucesso, Mensagem, SQL
 * and Result through SetStatus. Failures are logged under the DB log type. The return codes are -1
 * for an error, 0 for no rows or no value, and a positive number for rows found or affected.
 * ParametrosSQL is the name-to-value dictionary the helpers bind from.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;

namespace Evvalix
{
    /// <summary>
    /// Classe para acesso ao Banco de Dados
    /// </summary>
    public static class DB
    {
        public const string LogInfo = "DB"; // Tipo de registro para o Log

        /// <summary>
        /// Indica se a biblioteca SQLite.Interop.dll foi encontrada
        /// </summary>
        public static readonly bool DBOK = false;
        /// <summary>
        /// These hold the status of the last call from any helper and are overwritten by each
        /// SetStatus.
        /// </summary>
        static string _mensagem = "";
        static int _result = -1;
        static string _sql = "";
        static bool _sucesso = false;
        public static string Mensagem { get => _mensagem; }
        public static int Result { get => _result; }
        public static string SQL { get => _sql; }
        public static bool Sucesso { get => _sucesso; }

        static DB()
        {
            Log.SetExtensao(LogInfo, LogInfo, "Banco de Dados");
            // File.Exists with a bare file name resolves against the current working directory,
            // not necessarily the executable's folder.
            if (!File.Exists("SQLite.Interop.dll"))
            {
                DBOK = false;
                _mensagem = "Biblioteca de conexão SQLite.Interop.dll não encontrada!";
            }
            else
                DBOK = true;
        }
        /// <summary>
        /// Executa a Sql passada sem resultado
        /// </summary>
        /// <param name="SQL"></param>
        /// <param name="p"></param>
        /// <returns>Número de registros afetados, ou -1 em caso de erro</returns>
        public static int ExecData(string SQL, SQLiteParameterCollection p = null)
        {
            return ExecData(SQL, null, p);
        }

        public static int ExecData(string SQL, ParametrosSQL p)
        {
            return ExecData(SQL, p, null);
        }

        /// <summary>
        /// Both public overloads end here; when both kinds of parameters are given, the
        /// ParametrosSQL dictionary wins and the collection is ignored.
        /// </summary>
        private static int ExecData(string _SQL, ParametrosSQL p = null, SQLiteParameterCollection p2 = null)
        {
            if (!Conexao.AbrirConexao())
            {
                SetStatus(false, Conexao.Mensagem, _SQL, -1);
                return _result;
            }
            // Executa a SQL
            using (SQLiteCommand comm = Conexao.Conn.CreateCommand())
            {
                comm.CommandText = _SQL;
                if (p != null)
                {
                    SetParametros(comm, p);
                }
                else if (p2 != null)
                {
                    SetParametros(comm, p2);
                }

                try
                {
                    // On success Result holds the affected-row count from ExecuteNonQuery; on any
                    // failure it is -1, which callers test with <0 or >-1.
                    _result = comm.ExecuteNonQuery();
                    SetStatus(true, "Exec OK", _SQL, _result);
                }
                catch (Exception ex)
                {
                    SetStatus(false, "Erro na execução: " + ex.Message, _SQL, -1);
                }
                return _result;
            }
        }
        /// <summary>
        /// Retorna a data/hora descartando a milésimos
        /// </summary>
        /// <param name="d"></param>
        /// <returns></returns>
        public static DateTime DataHora(DateTime d) => new DateTime(d.Year, d.Month, d.Day, d.Hour, d.Minute, d.Second, d.Kind);

        /// <summary>
        /// Checks the reader's current row, so Read must already have positioned it; returns false
        /// for a null reader, no columns or any NULL column.
        /// </summary>
        public static bool DataReaderNotNulls(SQLiteDataReader reader)
        {
            if (reader == null || reader.FieldCount == 0) return false;
            int i;
            for (i = 0; i < reader.FieldCount; i++)
                if (reader.IsDBNull(i))
                    return false;
            return true;

        }

        /// <summary>
        /// Retorna o último  ID inserido em uma tabela
        /// </summary>
        /// <param name="tabela"></param>
        /// <returns></returns>
        public static long LastId(string tabela)
        {
            // sqlite_sequence has rows only for AUTOINCREMENT tables that have received an insert,
            // so other tables give -1; seq is the largest id ever issued for the table.
            long last = -1;
            if (DB.QueryScalar("select seq from sqlite_sequence where name=@tabela", out object o, new ParametrosSQL("@tabela", tabela)) > 0)
                last = (long)o;
            return last;
        }

        /// <summary>
        /// Se todos os campos da tabela não são nulos
        /// </summary>
        /// <param name="reader"></param>
        /// <returns></returns>
        public static bool NonNullValues(this IDataReader reader)
        {
            if (reader.FieldCount == 0) return false; 
            int i;
            for (i=0; i < reader.FieldCount; i++)
                if (reader.IsDBNull(i))
                    return false;
            return true;
            }
        /// <summary>
        /// Executa a query
        /// </summary>
        /// <param name="SQL"></param>
        /// <param name="X"></param>
        /// <param name="p"></param>
        /// <returns>-1=>Erro, 0=>Sem registros, N=> Existem registros</returns>
        public static int QueryData(string SQL, out SQLiteDataReader X, ParametrosSQL p = null)
        {
            X = null;
            if (!Conexao.AbrirConexao())
            {
                SetStatus(false, Conexao.Mensagem, SQL, -1);
                return -1;
            }
            int retorno = -1;
            // Executa a SQL e obtém um datareader
            using (SQLiteCommand comm = Conexao.Conn.CreateCommand())
            {
                comm.CommandText = SQL;
                SetParametros(comm, p);
                try
                {
                    X = comm.ExecuteReader();
                    retorno = X.HasRows ? 1 : 0;
                    SetStatus(true, "Query OK", SQL, retorno);
                }
                catch (Exception ex) // Falha na consulta
                {
                    Log.Add("! " + SQL + " : " + ex.Message, LogInfo);
                    if (p != null) Log.Add("! Params => " + p.ToString(), LogInfo);
                    SetStatus(false, "Erro na consulta: " + ex.Message, SQL, -1);
                }
            }
            // Fecha a query caso não haja linhas
            if (X != null && retorno < 1 && !X.IsClosed)
            {
                X.Close();
                X = null;
            }
            return retorno;
        }

        /// <summary>
        /// Returns the number of loaded rows rather than 1; X stays null when the query fails or
        /// finds nothing.
        /// </summary>
        public static int QueryData(string SQL, out DataTable X, ParametrosSQL p = null)
        {
            X = null;
            int retorno = DB.QueryData(SQL, out SQLiteDataReader sqlRes, p);
            if (retorno < 1)
                return retorno;
            X = new DataTable();
            // Load reads the reader to its end before it is closed.
            X.Load(sqlRes);
            sqlRes.Close();
            retorno = X.Rows.Count;
            return retorno;
        }

        /// <summary>
        /// Vê se uma SQL retorna um valor inteiro positivo
        /// </summary>
        /// <param name="SQL"></param>
        /// <returns></returns>
        public static bool QueryOne(string SQL)
        {
            if (DB.QueryScalar(SQL, out object oc) > 0)
            {
                if (int.TryParse(oc.ToString(), out int i)) // É um inteiro válido?
                    return (i > 0);
            }
            return false;
        }

        /// <summary>
        /// Returns 1 when ExecuteScalar yields a value and 0 when the query returns no rows; a NULL
        /// in the first column comes back as DBNull, which still counts as 1.
        /// </summary>
        public static int QueryScalar(string SQL, out object X, ParametrosSQL p = null)
        {
            X = null;
            if (!Conexao.AbrirConexao())
            {
                SetStatus(false, Conexao.Mensagem, SQL, -1);
                return -1;
            }
            int retorno = -1;
            // Executa a SQL e obtém o valor
            using (SQLiteCommand comm = Conexao.Conn.CreateCommand())
            {
                comm.CommandText = SQL;
                SetParametros(comm, p);
                try
                {
                    X = comm.ExecuteScalar();
                    if (X == null)
                    {
                        retorno = 0;
                    }
                    else
                        retorno = 1;
                    SetStatus(true, "Scalar OK", SQL, retorno);
                }
                catch (Exception ex) // Falha na consulta
                {
                    SetStatus(false, "Erro na consulta: " + ex.Message, SQL, -1);
                }
            }
            return retorno;
        }


        public static void SetParametros(SQLiteCommand c, ParametrosSQL p)
        {
            if (p == null) return;
            try
            {
                foreach (KeyValuePair<string, object> kv in p)
                {
                    c.Parameters.Add(new SQLiteParameter(kv.Key, kv.Value));
                }
            }
            catch (Exception ex) // Falha na consulta
            {
                SetStatus(false, "Parâmetros inválidos: " + ex.Message, "", 0);
            }

        }

        public static void SetParametros(SQLiteCommand c, SQLiteParameterCollection p)
        {
            if (p == null) return;
            try
            {
                // Existing parameters are cleared so only the given collection is bound.
                c.Parameters.Clear();
                foreach (SQLiteParameter par in p)
                {
                    c.Parameters.Add(par);
                }
            }
            catch (Exception ex) // Falha na consulta
            {
                SetStatus(false, "Parâmetros inválidos: " + ex.Message, "", 0);
            }


        }

        /// <summary>
        /// Failures log both the SQL and the result with the message; success logs nothing here, so
        /// normal statements reach the log only through Conexao's trace.
        /// </summary>
        private static bool SetStatus(bool sucesso, string mensagem, string sql="", int result = 0)
        {
            _sucesso = sucesso;
            _mensagem = mensagem;
            _sql = sql;
            _result = result;
            if (!sucesso)
            {
                Log.Add(_sql, LogInfo);
                Log.Add("Result=" + result.ToString() + " : " + _mensagem, LogInfo);
            }
            return _sucesso;
        }

        /// <summary>
        /// Runs the caller's trigger SQL only when it is given and the table exists; true means
        /// ExecData did not return -1.
        /// </summary>
        public static bool TabelaDatUpdTrigger(string tabela, string manualTrigger = null)
        {
            if (manualTrigger == null)
                return false;
            if (!TabelaExiste(tabela))
                return false;
            // Tenta criar a trigger
            return DB.ExecData(manualTrigger, null, null) > -1;
        }

        public static bool TabelaExiste(string tabela)
        {
            // COUNT(*) comes back as a 64-bit integer, hence the cast to long.
            if (DB.QueryScalar("SELECT COUNT(*) as C FROM sqlite_master where name=@tabela and type='table'", out object o, new ParametrosSQL("@tabela", tabela)) > 0)
                return (long)o > 0;
            return false;
        }
    }

    /// <summary>
    /// Classe que armazena os parâmetros das querys
    /// </summary>
    public class ParametrosSQL : Dictionary<string, object>
    {
        public ParametrosSQL()
        {
        }

        public ParametrosSQL(string nome, object valor)
        {
            // Dictionary.Add throws on a repeated name, so each parameter can be given only once.
            this.Add(nome, valor);
        }

        public override string ToString()
        {
            string ret = "";
            foreach(KeyValuePair<string,object> kv in this)
            {
                ret += kv.Key + "=" + kv.Value?.ToString() + ", ";
            }
            return ret;
        }
    }

}

/*
 * Looks up an address record by its code, first in a local SQLite cache and then, unless SemWEB is
 * set, from a web service whose answer is cached for next time. Both paths keep only the digits of
 * the input, so "01001-000" becomes "01001000" and the int 1001000. Consulta calls InitDB before
 * touching the shared _conn, because the base class points that field at whichever database was
 * opened last. ConsultaWeb relies on Consulta having done so.
 */
using System;
using System.Data;
using System.Text;
using System.Windows.Forms;

using System.Data.SQLite;

namespace MiviRo
{
    public class TimeCEP: Time_DBClass
    {
        /// <summary>
        /// Opens or reuses the CEP database and creates the cep table, keyed by the integer code,
        /// if it is absent.
        /// </summary>
        private static bool InitDB()
        {
            return InitDB("CEP",
                @"CREATE TABLE IF NOT EXISTS cep (
cep INTEGER NOT NULL, 
logradouro TEXT NOT NULL, 
complemento TEXT, 
bairro TEXT,
cidade TEXT,
estado TEXT,
ibge TEXT,
datupd DATETIME DEFAULT (datetime('now','localtime')), 
PRIMARY KEY (cep))");
        }

        /// <summary>
        /// Returns true with infocep filled from the cache or the web. Returns false when the
        /// database cannot open, when the code has no digits, or when SemWEB is set and the cache
        /// misses. A cached row with a NULL in any of the six text columns counts as a miss.
        /// </summary>
        public static bool Consulta(string cep, out InfoCEP infocep, bool SemWEB = false)
        {
            infocep = new InfoCEP(); 
            if (!InitDB()) return false;
            string cc = "";
            for (int idx = 0; idx < cep.Length; idx++)
                if (cep[idx] >= '0' && cep[idx] <= '9')
                    cc += cep[idx].ToString();
            using (SQLiteCommand cmd = _conn.CreateCommand())
            {
                cmd.CommandText = "SELECT logradouro,complemento,bairro,cidade,estado,ibge FROM CEP where cep=@cep";
                // cc is passed as text, but the INTEGER column affinity makes SQLite compare it as
                // a number, so leading zeros in the input do not prevent a match.
                cmd.Parameters.Add(new SQLiteParameter("cep", cc));
                bool erro = true;
                try
                {
                    SQLiteDataReader sr = cmd.ExecuteReader();
                    if (sr == null || !sr.HasRows)
                    {
                        erro = true;
                        if (sr != null) sr.Close();
                    }
                    else
                    {
                        if (sr.Read())
                        {
                            if (!sr.IsDBNull(0) && !sr.IsDBNull(1) && !sr.IsDBNull(2) && !sr.IsDBNull(3) && !sr.IsDBNull(4) && !sr.IsDBNull(5))
                            {
                                int ccep;
                                // An empty cc fails TryParse and leaves erro true, so the lookup
                                // falls through to the web, which then fails the same parse.
                                if (int.TryParse(cc, out ccep))
                                {
                                    infocep = new InfoCEP()
                                    {
                                        CEP = ccep, Logradouro = sr.GetString(0), Complemento = sr.GetString(1), Bairro = sr.GetString(2),
                                        Cidade = sr.GetString(3), Estado = sr.GetString(4), IBGE = sr.GetString(5)
                                    };
                                    erro = false;
                                }
                            }
                        }
                        if (!sr.IsClosed) sr.Close();
                    }
                }
                catch
                {
                    erro = true;
                }
                if (!erro) return true;
                if (SemWEB) return false;
                // On a miss or an exception, ConsultaWeb fills infocep and its own result is
                // returned.
                if (erro) return ConsultaWeb(cep, out infocep);
            }
            return true;
        }

        /// <summary>
        /// Expects a '|'-separated reply with at least six fields in InfoCEP order; extra fields
        /// are ignored. Returns true once the reply is parsed, even if saving to the cache fails,
        /// because that error is only logged.
        /// </summary>
        private static bool ConsultaWeb(string cep, out InfoCEP infocep)
        {
            infocep = new InfoCEP();

            string cc = "";
            for (int idx = 0; idx < cep.Length; idx++)
                if (cep[idx] >= '0' && cep[idx] <= '9')
                    cc += cep[idx].ToString();
            if (!int.TryParse(cc, out int ccep)) return false;

            string url = string.Format("http://api.servico-dados.example/cep/{0}?texto ", cep);
            string buff;
            if (!DownloadString(url, out buff))
                return false;

            string[] linhas = buff.Split(new char[] { '|' });
            if (linhas.Length < 6)
                return false;

            infocep = new InfoCEP()
            {
                CEP = ccep,
                Logradouro = linhas[0],
                Complemento = linhas[1],
                Bairro = linhas[2],
                Cidade = linhas[3],
                Estado = linhas[4],
                IBGE = linhas[5]
            };

            try
            {
                using (SQLiteCommand cmd = _conn.CreateCommand())
                {
                    cmd.CommandText =
                    "INSERT OR REPLACE INTO CEP (cep,logradouro,complemento,bairro,cidade,estado,ibge) " +
                    "values (@cep,@logradouro,@complemento,@bairro,@cidade,@estado,@ibge)";
                    // INSERT OR REPLACE deletes any row with the same code and inserts a new one,
                    // so datupd takes its default of the current local time again.
                    cmd.Parameters.Add(new SQLiteParameter("cep", infocep.CEP));
                    cmd.Parameters.Add(new SQLiteParameter("logradouro", infocep.Logradouro));
                    cmd.Parameters.Add(new SQLiteParameter("complemento", infocep.Complemento));
                    cmd.Parameters.Add(new SQLiteParameter("bairro", infocep.Bairro));
                    cmd.Parameters.Add(new SQLiteParameter("cidade", infocep.Cidade));
                    cmd.Parameters.Add(new SQLiteParameter("estado", infocep.Estado));
                    cmd.Parameters.Add(new SQLiteParameter("ibge", infocep.IBGE));
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Log("!ConsultaWeb/INSERT = " + ex.Message);
            }

            return true;
        }
    }
}

/*
 * Looks up the description and the four Alq values for an ncm and uf pair, caching web-service
 * answers in a SQLite table. In that table, rows with ncm 0 hold metadata: CHAVE, VERSAO and
 * VALIDADE are stored under uf, with the value in descricao. The static constructor loads that
 * metadata into static properties once per process. Consulta serves cached rows until their
 * validity date passes, then fetches again through ConsultaWeb, which also rewrites the metadata.
 * Equivalente widens a failed lookup to all codes sharing the first six characters and lets the
 * user pick one in a dialog.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;

using System.Data.SQLite;
using System.Globalization;

namespace MiviRo
{
    /// <summary>
    /// Record filled by TimeIBPT lookups. ConsultaWeb leaves AlqMun at 0, and cached lookups leave
    /// Versao and Chave null.
    /// </summary>
    public struct AlqIBPT
    {
        public string NCM;
        public string UF;
        public string Descricao;
        public double AlqMun;
        public double AlqEst;
        public double AlqNac;
        public double AlqImp;
        public DateTime ValNCM;
        public string Versao;
        public string Chave;
        /// <summary>
        /// Formats ncm in 4.2.2 digit groups, so "84713012" gives "8471.30.12" and an ncm that does
        /// not parse gives "0000.00.00". Chave and Versao come from TimeIBPT's static properties,
        /// not from this instance, and reading them runs TimeIBPT's static constructor if it has
        /// not run yet.
        /// </summary>
        public override string ToString()
        {
            long ncm = 0;
            long.TryParse(NCM ?? "0", out ncm);

            return string.Format("{0:0000\\.00\\.00} {1} {2} {3} {4} : Est:{5} | Nac:{6} | Imp:{7}",
                ncm,
                UF ?? "(UF)", Descricao ?? "(Descrição)", TimeIBPT.Chave, TimeIBPT.Versao,
                AlqEst, AlqNac, AlqImp);
        }
    }

    public class TimeIBPT: Time_DBClass
    {
        /// <summary>
        /// Runs once before TimeIBPT is first used. If the database cannot open, it returns early
        /// and leaves Chave and Versao null and Validade at MinValue.
        /// </summary>
        static TimeIBPT()
        {
            if (!InitDB()) return;
            using (SQLiteCommand cmd = _conn.CreateCommand())
            {
                Chave = ""; Versao = ""; Validade = DateTime.MinValue;
                try
                {
                    // Only rows with ncm 0 are metadata; uf names the entry and descricao holds
                    // its value, and unknown names fall through the switch.
                    cmd.CommandText = "SELECT uf,descricao from ibpt where ncm=0 order by 1";
                    SQLiteDataReader sr = cmd.ExecuteReader();
                    while (sr.Read())
                    {
                        if (sr.IsDBNull(0) || sr.IsDBNull(1)) continue;
                        string uf = sr.GetValue(0).ToString();
                        string val = sr.GetValue(1).ToString();
                        switch (uf)
                        {
                            case "CHAVE": Chave = val; break;
                            case "VERSAO": Versao = val; break;
                            case "VALIDADE":
                                DateTime d;
                                // A VALIDADE value that is not in yyyy-MM-dd form leaves Validade
                                // at MinValue.
                                if (DateTime.TryParseExact(val, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out d))
                                    Validade = d.Date;
                                break;
                        }
                    }
                    if (!sr.IsClosed) sr.Close();
                }
                catch (System.Exception ex)
                {
                    // On a read error only Chave is cleared, so any Versao or Validade already
                    // read stays.
                    Chave = "";
                    Log("!Erro ao obter a dados IBPT [" + ex.Message + "]");
                    UltimoErro = "ERRO "+ ex.Message;
                }
            }
        }

        public static string Chave { get; private set; }
        public static DateTime Validade { get; private set; }
        public static string Versao { get; private set; }

        /// <summary>
        /// Returns the cached values if the row exists and its valncm has not passed. An expired,
        /// missing or unreadable row goes to ConsultaWeb, or returns false when SemWEB is set. uf
        /// is upper-cased for both the query and the result, while ncm is matched as given.
        /// </summary>
        public static bool Consulta(string ncm, string uf, out AlqIBPT ibpt, bool SemWEB = false)
        {
            ibpt = new AlqIBPT();
            if (!InitDB()) return false;
            using (SQLiteCommand cmd = _conn.CreateCommand())
            {
                cmd.CommandText = "SELECT descricao, alqmun, alqest, alqnac, alqimp, valncm "+
                    "FROM ibpt " +
                    "where ncm=@ncm and uf=@uf";
                cmd.Parameters.Add(new SQLiteParameter("ncm", ncm));
                cmd.Parameters.Add(new SQLiteParameter("uf", uf.ToUpper()));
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
                        if(sr.Read())
                        {
                            ibpt.NCM = ncm; ibpt.UF = uf.ToUpper();
                            ibpt.Descricao = sr.GetString(0); ibpt.AlqMun = sr.GetDouble(1);
                            ibpt.AlqEst = sr.GetDouble(2); ibpt.AlqNac = sr.GetDouble(3);
                            ibpt.AlqImp = sr.GetDouble(4); ibpt.ValNCM = sr.GetDateTime(5);
                            // A row whose valncm is earlier than now counts as a miss; its values
                            // stay in ibpt only when SemWEB stops the web call. A NULL in any
                            // column makes its Get call throw, which the catch also turns into a
                            // miss.
                            erro = ibpt.ValNCM < DateTime.Now; // REVALIDA O CACHE NCM
                            Log("Consulta["+ ncm + ","+ uf + "]: Validade = "+ ibpt.ValNCM.ToShortDateString() + " -> ConsultaWEB:"+erro);
                        }
                        if (!sr.IsClosed) sr.Close();
                    }
                }
                catch (System.Exception ex)
                {
                    erro = true;
                    Log("!Consulta[" + ncm + "," + uf + "]: " + ex.Message);
                }
                if (!erro) return true;
                if (SemWEB) return false;
                // ibpt is replaced by whatever ConsultaWeb parsed, even when it returns false.
                if (erro) return ConsultaWeb(ncm, uf, out ibpt);
            }
            return true;
        }

        /// <summary>
        /// Expects a '|'-separated reply with at least ten fields: ncm, uf, description, Nac, Est,
        /// Imp, validity date, version, a flag that must be "1", and key. When the result is false,
        /// ibpt is still filled from the reply but nothing is written to the cache. It uses _conn
        /// as the latest InitDB left it, so the IBPT database must have been the last one opened.
        /// </summary>
        public static bool ConsultaWeb(string ncm, string uf, out AlqIBPT ibpt)
        {
            ibpt = new AlqIBPT() { AlqMun = 0 };

            string url = string.Format("http://api.servico-dados.example/ibpt/{0}/{1}?texto", uf.ToUpper(), ncm);

            string buff;
            if (!DownloadString(url, out buff))
                return false;

            string[] linhas = buff.Split(new char[] { '|' });
            if (linhas.Length < 10)
                return false;

            ibpt.NCM = linhas[0];
            ibpt.UF = linhas[1];
            ibpt.Descricao = linhas[2];
            // Rates that do not parse become 0 rather than making ok false.
            ibpt.AlqNac = ValorDouble(linhas[3]);
            ibpt.AlqEst = ValorDouble(linhas[4]);
            ibpt.AlqImp = ValorDouble(linhas[5]);
            bool ok = true;
            DateTime dtVal;
            if (!DateTime.TryParseExact(linhas[6], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out dtVal))
            {
                Log("!DATA DE VALIDADE INVÁLIDA " + linhas[6]);
                ok = false;
            }
            // If parsing failed, dtVal is DateTime.MinValue; it is kept in ibpt, but ok is false,
            // so it never reaches the cache.
            ibpt.ValNCM = dtVal;

            ibpt.Versao = linhas[7];
            // The ninth field works as a success flag: anything but exactly "1" makes the result
            // not ok.
            ok = ok && linhas[8] == "1";
            ibpt.Chave = linhas[9];
            if (string.IsNullOrEmpty(ibpt.Chave))
            {
                Log("!CHAVE INVÁLIDA");
                ok = false;
            }
            if (string.IsNullOrEmpty(ibpt.Versao))
            {
                Log("!VERSÃO INVÁLIDA");
                ok = false;
            }

            Log(string.Format("ConsultaWeb[{0},{1}] = {2} / Nac:{3} / Est:{4} / Imp:{5} / Chave:{6} / Validade:{7} / Versao:{8} / OK:{9}",
                    ncm, uf,
                    ibpt.Descricao, ibpt.AlqNac, ibpt.AlqEst, ibpt.AlqImp, ibpt.Chave, ibpt.ValNCM, ibpt.Versao,
                    ok));
            
            try
            {
                Console.WriteLine(buff);
                using (SQLiteCommand cmd = _conn.CreateCommand())
                {
                    if (ok)
                    {
                        // Three statements in one command refresh the ncm 0 metadata rows, with
                        // VALIDADE taken from this item's validity date.
                        cmd.CommandText =
                            "INSERT OR REPLACE INTO IBPT (ncm,uf,descricao) values (0,'CHAVE',@chave);\r\n" +
                            "INSERT OR REPLACE INTO IBPT (ncm,uf,descricao) values (0,'VERSAO',@versao);\r\n" +
                            "INSERT OR REPLACE INTO IBPT (ncm,uf,descricao) values (0,'VALIDADE',@validade);";
                        cmd.Parameters.Add(new SQLiteParameter("chave", ibpt.Chave));
                        cmd.Parameters.Add(new SQLiteParameter("versao", ibpt.Versao));
                        cmd.Parameters.Add(new SQLiteParameter("validade", ibpt.ValNCM.ToString("yyyy-MM-dd")));

                        cmd.ExecuteNonQuery();
                        // Clear is needed because the next statement binds a different set of
                        // parameters.
                        cmd.Parameters.Clear();
                        // Keeps the static Chave and Versao in step with what was just stored.
                        Chave = ibpt.Chave; Versao = ibpt.Versao;

                        cmd.CommandText =
                            "INSERT OR REPLACE INTO ibpt (ncm,uf,descricao,alqmun,alqest,alqnac,alqimp,valncm) " +
                            "values (@ncm,@uf,@descricao,@alqmun,@alqest,@alqnac,@alqimp,@valncm)";
                        // ncm and uf come from the caller's arguments, not the reply, so the row
                        // is keyed exactly as Consulta will query it.
                        cmd.Parameters.Add(new SQLiteParameter("ncm", ncm));
                        cmd.Parameters.Add(new SQLiteParameter("uf", uf.ToUpper()));
                        cmd.Parameters.Add(new SQLiteParameter("descricao", ibpt.Descricao));
                        cmd.Parameters.Add(new SQLiteParameter("alqmun", ibpt.AlqMun));
                        cmd.Parameters.Add(new SQLiteParameter("alqest", ibpt.AlqEst));
                        cmd.Parameters.Add(new SQLiteParameter("alqnac", ibpt.AlqNac));
                        cmd.Parameters.Add(new SQLiteParameter("alqimp", ibpt.AlqImp));
                        cmd.Parameters.Add(new SQLiteParameter("valncm", ibpt.ValNCM.ToString("yyyy-MM-dd")));
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch(Exception ex)
            {
                // A database error is only logged and ok is still returned, so a caller can get
                // true with nothing cached.
                Log("!ConsultaWeb/INSERT = " + ex.Message);
            }

            return ok;
        }

        /// <summary>
        /// Tries the exact code first, with the web allowed. If that fails, an 8-character ncm not
        /// ending in "00" gives false. Any other ncm has all 100 codes sharing its first six
        /// characters tried, so "84713000" probes "84713000" through "84713099". Returns true only
        /// if the user confirms a choice.
        /// </summary>
        public static bool Equivalente(string ncm, string uf, out AlqIBPT ibpt)
        {
            if (Consulta(ncm, uf, out ibpt, false))
                return true;

            if (ncm.Length == 8 && !ncm.EndsWith("00", StringComparison.Ordinal))
                return false;

            var equi = new List<AlqIBPT>();
            for (int i = 0; i < 100; i++)
            {
                // Substring throws ArgumentOutOfRangeException for an ncm shorter than six
                // characters, and each probe may make its own web request.
                string ncm2 = ncm.Substring(0, 6) + i.ToString("00");
                if (Consulta(ncm2, uf, out AlqIBPT ibpt2, false)) equi.Add(ibpt2);
            }
            if (equi.Count == 0) return false;

            // The dialog lists the matches. On OK its IBPT property becomes the result; otherwise
            // ibpt keeps what the first lookup left in it and false is returned.
            using (IBPTEscolher escolher = new IBPTEscolher(equi))
            {
                if (escolher.ShowDialog() != DialogResult.OK)
                {
                    return false;
                }
                ibpt = escolher.IBPT;
                return true;
            }
        }

        /// <summary>
        /// Opens or reuses the IBPT database and creates the ibpt table keyed by ncm and uf, which
        /// the ncm 0 metadata rows share.
        /// </summary>
        private static bool InitDB()
        {
            return InitDB("IBPT",
                @"CREATE TABLE IF NOT EXISTS ibpt (
ncm INTEGER NOT NULL,
uf TEXT NOT NULL,
descricao TEXT,
valncm DATETIME,
alqmun REAL NOT NULL DEFAULT 0,
alqest REAL NOT NULL DEFAULT 0,
alqnac REAL NOT NULL DEFAULT 0,
alqimp REAL NOT NULL DEFAULT 0,
datupd DATETIME DEFAULT (datetime('now','localtime')),
PRIMARY KEY (ncm, uf))");
        }

        /// <summary>
        /// Parses with invariant culture and Float style, so "1.5" gives 1.5, while "1,5" or empty
        /// text gives 0.
        /// </summary>
        private static double ValorDouble(string v)
        {
            double d;
            if (double.TryParse(v,
                                NumberStyles.Float,
                                NumberFormatInfo.InvariantInfo,
                                out d)) return d;
            return 0;
        }
    }
}

/*
 * Builds a map, once on first use of the class, from each table name in sqlite_master to its
 * column names joined by "||". If the query fails or finds no tables, the map stays empty. Campos
 * reads from that map, and TabelaRecordHash creates an RHash table when the map lacks it and then
 * registers its two columns.
 */
using System.Data.SQLite;
using System.Collections.Generic;

namespace Evvalix
{
    public class DBHash
    {
        static Dictionary<string, string> _Tabs = new Dictionary<string, string>();

        static DBHash()
        {
            // Carrega todas as tabelas e campos
            if (DB.QueryData("select tbl_name,sql from sqlite_master where type='table'", out SQLiteDataReader sqlr) < 1)
                return;
            while (sqlr.Read())
            {
                string tab = sqlr.GetString(0);
                string sql = sqlr.GetString(1);
                // Keeps the text between the first "(" and the last ")". For example, "CREATE
                // TABLE T (A INTEGER, B TEXT)" gives "A INTEGER, B TEXT", whose first words become
                // "A||B".
                sql = sql.Substring(sql.IndexOf('(') + 1, sql.LastIndexOf(')') - sql.IndexOf('(') - 1);
                string[] campos = sql.Split(',');
                string _campos = "";
                for (int i = 0; i < campos.Length; i++)
                    _campos += campos[i].Trim().Split(' ')[0] + "||";
                _campos = _campos.Substring(0, _campos.Length - 2);
                _Tabs.Add(tab, _campos);
            }
            sqlr.Close();

        }

        private static string Campos(string tabela)
        {
            if (_Tabs.ContainsKey(tabela))
                return _Tabs[tabela];
            return "";
        }

        private static bool TabelaRecordHash()
        {
            if (_Tabs.ContainsKey("RHash"))
                return true;
            DB.ExecData("DROP TABLE IF EXISTS RecordHash");
            if (DB.ExecData(@"CREATE TABLE 'RHash' ('Tabela' TEXT PRIMARY KEY  NOT NULL , 'RecCount' INTEGER DEFAULT 0)") > -1)
            {
                _Tabs.Add("RHash", "Tabela||RecCount");
                return true;
            }
            return false;
        }
    }

}

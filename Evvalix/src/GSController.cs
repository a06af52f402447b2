/*
 * Maps entity classes marked with metadata attributes to SQLite tables, and provides load, list,
 * search, save, delete and row-hash operations for them. The first read of ControllerOK, or the
 * first construction, runs GetMetadata. It reads the attributes of T by reflection, builds the
 * CREATE, SELECT, INSERT, UPDATE and DELETE texts, and creates or extends the table and its
 * indexes. All of this is kept in static fields, so every caller working with the same T shares
 * it. The static operations check ControllerOK, bind property values through GetParametros, and
 * fill objects from rows through AdequarTipo and GetToElemento. Most of them record their command,
 * message and outcome through SetSQLStat.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Security.Cryptography;

namespace Evvalix
{
    /// <summary>
    /// Classe básica para persistência de entidades do Evvalix
    /// </summary>
    public class GSController<T> where T : GSElemento, new()
    {
        /// <summary>
        /// Cria controlador obtendo os metadados da entidade.
        /// </summary>
        public GSController(T elemento = null)
        {
            // Constructing a controller is how schema setup runs. GetMetadata returns at once when
            // DDLCreateTable is already built, so later instances do no work. Its exceptions reach
            // the caller here; ControllerOK is the path that catches them.
            GetMetadata();
        }

        /// <summary>
        /// Becomes true only at the very end of a successful GetMetadata, and false when an
        /// automatic ALTER fails. Because it is static in a generic class, each entity type T has
        /// its own flag.
        /// </summary>
        private static bool _ControllerOK;
        /// <summary>
        /// true se a tabela relacionada à Entidade foi criada/alterada com sucesso
        /// </summary>
        public static bool ControllerOK
        {
            get
            {
                string mensagem = "";
                try
                {
                    // Setup runs lazily on first use. Once DDLCreateTable has been assigned, a
                    // later failure is not retried: GetMetadata returns early and the flag stays
                    // false for this T.
                    if (!_ControllerOK)
                        new GSController<T>();
                }
                catch (Exception ex) { mensagem = (Tabela ?? "TABELA NÃO IDENTIFICADA") + ": " + ex.Message; }

                // A setup error is reported on every access that fails, prefixed with the table
                // name, or with a placeholder when no MDElemento attribute was read.
                if (mensagem.Length > 0)
                    Funcoes.Erro(mensagem);

                return _ControllerOK;
            }                
        }

        /// <summary>
        /// These three values are shared by all callers of this T and are overwritten by the next
        /// call, so read them right after the operation they describe.
        /// </summary>
        private static string _sqlComando = "";
        /// <summary>
        /// Comando SQL utilizado na última consulta
        /// </summary>
        public static string SQLComando { get { return _sqlComando; } }
        private static string _sqlMensagem = "";
        /// <summary>
        /// Mensagem de retorno da última consulta
        /// </summary>
        public static string SQLMensagem { get { return _sqlMensagem; } }
        private static bool _sqlOK = true;
        /// <summary>
        /// True se a última consulta foi válida
        /// </summary>
        public static bool SQLOK { get { return _sqlOK; } }

        /// <summary>
        /// Apaga o registro inteiro no BD (baseado na Id)
        /// </summary>
        public static bool Delete(T elemento)
        {
            _sqlComando = "Delete";
            // An Id below 1 means the object was never stored. The ControllerOK check also
            // triggers setup if it has not run yet.
            if (!ControllerOK || elemento == null || elemento.Id < 1)
                return SetSQLStat(false, "Elemento não definido");
            _sqlComando = "Delete(" + elemento.Id.ToString() + ")";

            int ret = DB.ExecData(SQLDelete, new ParametrosSQL(PK.Nome, elemento.Id));
            // Only -1 from ExecData counts as failure. Any other count, including 0 when no row
            // had that Id, returns true. That path does not call SetSQLStat, so SQLOK and
            // SQLMensagem keep the values of the previous call.
            if (ret != -1)
                return true;
            else
                return SetSQLStat(false, DB.Mensagem);
        }

        /// <summary>
        /// Retorna o elemento baseado na Id (elemento.ID) e sua descrição ou Id
        /// </summary>
        public static bool Get(ref T elemento, long id = -1, bool IncluiHash = false)
        {
            if (!ControllerOK)
                return false;
            
            // A null reference is replaced by a new T that the caller receives through ref. When
            // no id is passed, elemento.Id is used; for example, Get(ref e) with e.Id equal to 7
            // loads row 7.
            if (elemento == null)
                elemento = new T();
            if (id < 1)
                id = elemento.Id;

            _sqlComando = "Get(Id:" +  id.ToString() + ")";
            if (id < 1)
                return SetSQLStat(false, "Id inválido");

            SQLiteDataReader dataReader;

            string SQL = SQLSelect;
            if (IncluiHash)
                SQL = SQL.Replace(" FROM", ",HashCRC(" + HashFields() + ")=hashno as HashOK FROM");

            if (DB.QueryData(SQL + " WHERE " + PK.Nome + "=@" + PK.Nome, out dataReader, new ParametrosSQL(PK.Nome, id)) < 1)
                return SetSQLStat(false, "Id não encontrado");

            if (!dataReader.Read())
            {
                dataReader.Close();
                return SetSQLStat(false, "Dados não lidos");
            }

            // Columns missing from the reader are skipped. A NULL column leaves the property with
            // whatever value it already had, so a reused object keeps earlier data in those
            // fields. The PK is not in Campos; it is assigned from id after the loop.
            foreach (var mdc in Campos)
            {
                int idx = FieldIndex(dataReader, mdc.Nome);
                if (idx == -1)
                    continue;

                PropertyInfo propInfo = elemento.GetType().GetProperty(mdc.Nome);
                var val = AdequarTipo(propInfo, dataReader.GetValue(idx));
                if (val == null)
                {
                    continue;
                }
                else
                    propInfo.SetValue(elemento, val);

                // CampoDescricao.Nome stays null when no field is flagged DescricaoConsulta, so
                // nothing matches in that case.
                if (mdc.Nome == CampoDescricao.Nome)
                    elemento.DescricaoConsulta = val.ToString();
            }

            if (IncluiHash)
            {
                int i = FieldIndex(dataReader, "HashOK");
                if (i > -1)
                    elemento.HashOK = dataReader.GetBoolean(i);
            }

            elemento.Id = id;
            dataReader.Close();

            return SetSQLStat(true, "OK");
        }

        /// <summary>
        /// Retorna o elemento baseado na primeira Id da tabela que satisfaz a condição 'condicao'
        /// </summary>
        public static bool GetFirst(ref T elemento, string condicao, bool IncluiHash = false)
        {
            if (!ControllerOK)
                return false;

            int id = -1;
            object ret;
            // The condition is inserted as written after WHERE. For example, "Ativo=1" gives
            // "select min(Id) from Tab where Ativo=1". With no matching row the scalar is NULL,
            // TryParse fails and leaves id at 0, and false is returned without calling SetSQLStat.
            if (DB.QueryScalar("select min(Id) from " + Tabela + (string.IsNullOrEmpty(condicao) ? "" : " where " + condicao), out ret) > 0)
                int.TryParse(ret.ToString(), out id);

            if (id < 1)
                return false;

            return Get(ref elemento, id, IncluiHash);
        }

        /// <summary>
        /// Procura no BD o elemento com o código ERP cado (se for o caso) e retorna o elemento caso encontre.
        /// </summary>
        public static bool GetFromCodigo(ref T elemento, object codERP)
        {
            if (!ControllerOK)
                return false;

            if (elemento == null)
                elemento = new T();

            _sqlComando = "GetFromCodigo(" + (codERP != null ? codERP.ToString() : null) + ")";

            // CodigoERP.Nome is null when the entity has no field flagged CodigoERP.
            if (CodigoERP.Nome == null)
                return SetSQLStat(false, "Código null");

            SQLiteDataReader dataReader;
            // In a table created by this class, a Text code column has COLLATE NOCASE, so this
            // equality ignores case.
            if (DB.QueryData(SQLSelect + " WHERE " + CodigoERP.Nome + "=@" + CodigoERP.Nome, out dataReader, new ParametrosSQL(CodigoERP.Nome, codERP)) < 1)
                return SetSQLStat(false, "Código não encontrado");

            if (!dataReader.Read())
            {
                dataReader.Close();
                return SetSQLStat(false, "Dados não lidos");
            }

            // Reading the row is delegated to GetToElemento. No hash column is selected here, so
            // HashOK is not filled.
            if (!GetToElemento(ref elemento, dataReader))
            {
                dataReader.Close();
                return false;
            }
            
            dataReader.Close();
            return SetSQLStat(true, "OK");
        }

        /// <summary>
        /// Recupera o elemento baseado na última PK
        /// </summary>
        public static bool GetLast(ref T elemento, string condicao, bool IncluiHash = false)
        {
            if (!ControllerOK)
                return false;

            int id = -1;
            object ret;
            // Same parsing as GetFirst. In an AUTOINCREMENT key, the highest Id is the most recent
            // one assigned.
            if (DB.QueryScalar("select max(Id) from " + Tabela + (string.IsNullOrEmpty(condicao) ? "" : " where " + condicao), out ret) > 0)
                int.TryParse(ret.ToString(), out id);

            if (id < 1)
                return false;

            return Get(ref elemento, id, IncluiHash);
        }

        /// <summary>
        /// Retorna o elemento baseado na posição do cursor no DataReader
        /// </summary>
        public static bool GetToElemento(ref T elemento, SQLiteDataReader dataReader)
        {
            if (!ControllerOK) return false;
            // HasRows describes the whole result, not the cursor, so the caller must already have
            // called Read. Only the current row is read, and the reader is not advanced.
            if (!dataReader.HasRows) return SetSQLStat(false, "Reader não tem linhas");

            if (elemento == null)
                elemento = new T();

            // The PK is read directly as Int32, without passing through AdequarTipo.
            int idx = FieldIndex(dataReader, PK.Nome);
            if (idx >= 0)
                elemento.Id = dataReader.GetInt32(idx);

            foreach (var mdc in Campos)
            {
                int i = FieldIndex(dataReader, mdc.Nome);
                if (i < 0)
                    continue;
                if (mdc.Nome == PK.Nome)
                    idx = i;

                PropertyInfo prop = elemento.GetType().GetProperty(mdc.Nome);
                // Unlike Get, the value is assigned even when it is null. A failed assignment is
                // shown in a message box and the loop continues, so one bad column does not stop
                // the rest of the row.
                var val = AdequarTipo(prop, dataReader.GetValue(i));
                try
                {
                    prop.SetValue(elemento, val);
                    if (mdc.DescricaoConsulta)
                        elemento.DescricaoConsulta = val?.ToString();
                }
                catch (Exception ex)
                {
                    string mens = "Erro em " + elemento.GetType().Name + ".Get Valor:" + val?.GetType().FullName + " / Propriedade:" + prop.PropertyType.FullName + "\n"  + ex.Message + "\n";
                    MessageBox.Show(mens, elemento.GetType().Name + ".GetToElemento", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            // The HashOK column exists only when the SELECT was built with IncluiHash, as
            // GetToList does.
            int ix = FieldIndex(dataReader, "HashOK");
            if (ix > -1)
                elemento.HashOK = dataReader.GetBoolean(ix);

            // Returns true even if some property assignments failed above.
            return true;
        }

        /// <summary>
        /// Retorna uma coleção de elementos baseada no campo e valor do parâmetro.
        /// Caso nenhum parâmetro seja especificado, retorna toda a coleção desta tabela
        /// </summary>
        public static bool GetToList(out List<T> elementos, string condicao = null, bool IncluiHash = false,
            int Limite = -1, int Offset = -1, string SufixoSQL = "")
        {
            elementos = null;
            if (!ControllerOK)
                return false;

            _sqlComando = "GetToList(" + condicao;

            SQLiteDataReader dataReader;

            // " WHERE " is added unless the condition already contains WHERE in any case.
            // "Ativo=1" and "WHERE Ativo=1" both give "SELECT ... FROM Tab WHERE Ativo=1".
            string SQL = SQLSelect + (!string.IsNullOrEmpty(condicao) ? (condicao.ToUpper().Contains("WHERE") ? "" : " WHERE ") + condicao : "");
            if (IncluiHash)
                SQL = SQL.Replace(" FROM", ",HashCRC(" + HashFields() + ")=hashno as HashOK FROM");
            // OFFSET is written only together with a LIMIT. Limite 10 and Offset 20 append " LIMIT
            // 10 OFFSET 20"; an Offset without a Limite is ignored.
            if (Limite > 0)
                SQL += " LIMIT " + Limite.ToString() + (Offset > 0 ? " OFFSET " + Offset.ToString() : "");
            // SufixoSQL is always appended last, after any LIMIT clause.
            SQL += " " + SufixoSQL;

            // On this path elementos stays null rather than becoming an empty list.
            if (DB.QueryData(SQL, out dataReader) < 1)
                return SetSQLStat(false, "Não encontrou dados");

            elementos = new List<T>();
            // -2 means there is no description column to read, and -1 means it has not been looked
            // up yet. The ordinal is resolved once, on the first row; a missing column makes
            // GetOrdinal throw, which is turned into -2.
            int descInd = string.IsNullOrEmpty(CampoDescricao.Nome) ? -2 : -1;
            while (dataReader.Read())
            {
                if (descInd == -1)
                    try { descInd = dataReader.GetOrdinal(CampoDescricao.Nome); }
                    catch { descInd = -2; }

                // T is a reference type, so this starts as null and GetToElemento creates a
                // separate instance for each row.
                T elemento = default(T);

                if (GetToElemento(ref elemento, dataReader))
                {
                    // Overwrites the description set by GetToElemento with the raw column text,
                    // and uses null for a NULL column.
                    if (descInd > -1)
                        elemento.DescricaoConsulta = dataReader.IsDBNull(descInd) ? null : dataReader.GetString(descInd);
                    elementos.Add(elemento);
                }
            }
            dataReader.Close();
            return SetSQLStat(true, "OK");
        }

        /// <summary>
        /// Recupera a coleção de elementos conforme.
        /// ATENÇÃO: Será procurado nos campos que o atributo MDCampoConsulta não for 'Nao'
        /// </summary>
        public static bool GetToListConsulta(out List<T> elementos, string consulta)
        {
            elementos = null;

            _sqlComando = "GetToListConsulta(" + consulta + ")";
            // _whereConsulta is filled only by GetMetadata, and this check runs before any
            // ControllerOK call. If metadata has not been loaded, it reads as empty and the search
            // returns false.
            if (_whereConsulta.Length == 0 || consulta == null || consulta.Length == 0)
                return SetSQLStat(false, "Campo consulta não definido ou consulta vazia");

            // With a Contem field Nome and an Igual field Codigo, the consulta "abc" becomes
            // "(Nome LIKE '%abc%') OR (Codigo='abc') COLLATE NOCASE" after WHERE.
            return GetToList(out elementos, WhereConsulta(consulta));
        }

        /// <summary>
        /// Atualiza Hash para todos os registros da tabela, retorna o número de registros atualizados
        /// </summary>
        public static int HashesUpdate()
        {
            if (!ControllerOK)
                return -1;

            // Returns -1 when setup failed; otherwise it returns ExecData's count for the update,
            // which runs without a WHERE clause and so covers every row.
            return DB.ExecData("update " + Tabela + " set HashNo=HashCRC(" + HashFields() + ")");
        }

        /// <summary>
        /// Retorna a string das fields utilizada pra atualização de Hash.
        /// </summary>
        public static string HashFields()
        {
            if (!ControllerOK)
                return "";

            // Builds a concatenation of the key and every field except HashNo, with each NULL
            // replaced by an empty value so the whole expression does not become NULL. For fields
            // Nome and HashNo the result is "Id||COALESCE(Nome,\"\") " once the final "||" is cut.
            string ret = PK.Nome + "||";
            for (int i = 0; i < Campos.Count; i++)
                if (Campos[i].Nome != "HashNo")
                    ret += "COALESCE(" + Campos[i].Nome + ",\"\") ||";

            return ret.Substring(0, ret.Length - 2);
        }

        /// <summary>
        /// Retorna true se o hash do o atual do elemento é identico ao do BD.
        /// </summary>
        public static bool HashOK(T elemento)
        {
            // There is no ControllerOK check here, so metadata must already be loaded. The
            // comparison happens in SQL and yields 1 or 0, and that number is parsed as the
            // result.
            string SQL = "select HashCRC(" + HashFields() + ")=HashNo as HashOk from " + Tabela + " where " + PK.Nome + "=" + elemento.Id.ToString();
            object ret;
            if (DB.QueryScalar(SQL, out ret) < 1)
                return false;

            return int.Parse(ret.ToString()) != 0;
        }

        /// <summary>
        /// Atualiza Hash do registro propriedade informada e atualiza o objeto
        /// </summary>
        public static bool HashUpdate(ref T elemento)
        {
            string SQL = string.Format("update {0} set HashNo=HashCRC({1}) where {2}={3}", Tabela, HashFields(), PK.Nome, elemento.Id);
            // After a successful update, Get reloads the object by its own Id. This replaces its
            // property values with the stored ones, including HashNo.
            if (DB.ExecData(SQL) > 0)
                return Get(ref elemento);
            else
                return false;
        }

        /// <summary>
        /// Atualiza hash do registro de Id informado, ou o último Id da tabela se id não informado
        /// </summary>
        public static bool HashUpdate(long Id)
        {
            // An Id below 1 selects the highest key in the table.
            if (Id < 1)
            {
                object ret;
                if (DB.QueryScalar("select max(" + PK.Nome + ") from " + Tabela, out ret) < 1)
                    return false;
                long.TryParse(ret.ToString(), out Id);
                if (Id < 1)
                    return false;
            }

            string SQL = "update " + Tabela + " set HashNo=HashCRC(" + HashFields() + ") where " + PK.Nome + "=" + Id.ToString();
            return (DB.ExecData(SQL) > 0);
        }

        /// <summary>
        /// Retorna o valor mínimo da coluna para tratamento de valores null
        /// </summary>
        public static object MDTipoDefault(MDTipo tipo)
        {
            // Used by GetParametros when a property is null and its field has no Default. IntPK
            // maps to 0 like the other numeric types.
            switch (tipo)
            {
                case MDTipo.Float:
                case MDTipo.IntPK:
                case MDTipo.Int:
                    return 0;
                case MDTipo.Text:
                    return "";
                case MDTipo.Bool:
                    return false;
                case MDTipo.DateTime:
                case MDTipo.Date:
                case MDTipo.Time:
                    return DateTime.MinValue;
                default:
                    return "";
            }
        }

        /// <summary>
        /// Compara as colunas e valores default da tabela atual com os metadados, true se não há divergência
        /// </summary>
        public static bool MetadataOK(out string Mensagem)
        {
            // Reports differences in type and default text between the live table and the
            // metadata. The result is written into Mensagem, and the return value is false when an
            // error line was added.
            StringBuilder sb = new StringBuilder("Metadata de " + Tabela + "\n");
            bool erro = false;

            if (!ControllerOK)
            {
                sb.AppendLine("ControllerOK FALSE");
                erro = true;
            }
            else
            {
                SQLiteDataReader dataReader;
                if (DB.QueryData("PRAGMA table_info(" + Tabela + ")", out dataReader) < 1)
                {
                    sb.AppendLine("PRAGMA table_info(" + Tabela + ") FALSE " + DB.Mensagem);
                    erro = true;
                }
                else
                if (!dataReader.Read())
                {
                    sb.AppendLine("READ FALSE");
                    dataReader.Close();
                }
                else
                {
                    // Vai depender da DDLCreate
                    int    cid       = dataReader.GetInt16 (0);
                    string name      = dataReader.GetString(1);
                    string type      = dataReader.GetString(2);
                    bool   notnull   = dataReader.GetBoolean(3);
                    string dflt      = dataReader.GetValue (4).ToString();
                    bool   pk        = dataReader.GetBoolean(5);

                    if (!(PK.Nome == name && type == "INTEGER" && pk))
                    {
                        sb.AppendLine("Primeiro campo não é PK");
                        erro = true;
                        dataReader.Close();
                    }
                    else
                    {
                        while (dataReader.Read())
                        {
                            name      = dataReader.GetString(1);
                            type      = dataReader.GetString(2);
                            dflt      = dataReader.GetValue (4).ToString();

                            // A table column with no matching field is listed as extra but does
                            // not mark an error. Fields missing from the table are not detected
                            // here; CheckStruct adds those.
                            var field = Campos.Where(c => c.Nome == name);
                            if (!field.Any())
                            {
                                sb.AppendLine(string.Format("Campo Extra: {0} {1} {2}", name, type, dflt));
                                continue;
                            }

                            var mdc = field.First();
                            // Types are compared case-insensitively as enum names, which is what
                            // the DDL writes, for example "Text". A NULL dflt_value reads as ""
                            // and so matches a null Default.
                            if (!string.Equals(mdc.Tipo.ToString(), type, StringComparison.OrdinalIgnoreCase) ||
                                !string.Equals((mdc.Default ?? ""), dflt, StringComparison.OrdinalIgnoreCase))
                            {
                                sb.AppendLine(string.Format("{0}: Diferença {1} {2} -> {3} {4}", mdc.Nome, mdc.Tipo.ToString(), (mdc.Default ?? ""), type, dflt));
                                erro = true;
                            }
                        }
                        dataReader.Close();
                    }
                }
            }

            Mensagem = sb.ToString();
            return !erro;
        }

        /// <summary>
        /// Persiste o elemento corrente. Faz um Insert caso não tenha Id (PK), e Update caso tenha.
        /// </summary>
        public static bool Put(T elemento)
        {
            if (!ControllerOK)
                return false;

            ParametrosSQL parametros = null;

            // Timestamp and user are set before GetParametros so that they are stored with the
            // row.
            elemento.DatUpd = DateTime.Now;
            elemento.IdUsuLogado = Base.LoginUser.Id;
            // An Id below 1 means insert; any other Id means update of that row.
            if (elemento.Id < 1)
            {
                _sqlComando = "Put(INSERT)";
                elemento.IdUsuCri = Base.LoginUser.Id;
                GetParametros(elemento, ref parametros);
                if (DB.ExecData(SQLInsert, parametros) > 0)
                {
                    // The new key comes from DB.LastId. HashUpdate then writes the hash and
                    // reloads the object, so values set by the database, such as column defaults,
                    // appear in elemento.
                    elemento.Id = DB.LastId(Tabela);
                    HashUpdate(ref elemento);
                    return SetSQLStat(true, "OK", "Put(INSERT)");
                }
                else
                    return SetSQLStat(false, DB.Mensagem, "Put(INSERT)");
            }

            _sqlComando = "Put(UPDATE)";
            GetParametros(elemento, ref parametros);
            // Success requires at least one affected row; an Id that is not in the table returns
            // false with DB.Mensagem.
            bool ret = (DB.ExecData(SQLUpdate, parametros) > 0);
            if (ret)
            {
                HashUpdate(ref elemento);
                return SetSQLStat(true, "OK", "Put(UPDATE)");
            }
            else
                return SetSQLStat(false, DB.Mensagem, "Put(UPDATE)");
        }

        /// <summary>
        /// Retorna a string where sendo o parâmetro informado = campos######
        /// </summary>
        public static string WhereConsulta(string texto)
        {
            // Single quotes in the text become double quotes before substitution. For example,
            // "d'arc" is placed as d"arc inside the '#CONSULTA#' slots.
            if (_whereConsulta.Length > 0)
                return _whereConsulta.Replace("#CONSULTA#", texto.Replace('\'', '"')) + " COLLATE NOCASE";
            else
                return "";
        }


        /// <summary>
        /// Valida a estrutura da tabela referente a entidade <T> 
        /// </summary>
        public bool CheckStruct(out string Mensagem, out string SQLAlter)
        {
            // When called from inside GetMetadata this returns immediately, because DDLCreateTable
            // is already set, so there is no recursion.
            GetMetadata();

            Mensagem = "";
            SQLAlter = "";

            DataTable dt = null;
            SQLiteDataAdapter da = null;

            // Any failure while filling the table is logged only, which leaves dt without columns
            // and makes the next check fail.
            using (var cmd = new SQLiteCommand("PRAGMA table_info(" + Tabela + ");"))
            {
                dt = new DataTable();
                cmd.Connection = Conexao.Conn;
                try
                {
                    da = new SQLiteDataAdapter(cmd);
                    da.Fill(dt);
                }
                catch (Exception ex)
                {
                    Log.Add("Erro em PRAGMA table_info(" + Tabela + "): " + ex.Message, "DB");
                }
            }
            da = null;

            // A result with no columns is treated as a missing table.
            if (dt == null || dt.Columns.Count == 0)
            {
                Log.Add("Erro no retorno de PRAGMA table_info(" + Tabela + "): Tabela inexistente!", "DB");
                return false;
            }

            List<DBField> dbf = new List<DBField>();
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                int    cid       = int.Parse(dt.Rows[i]["cid"].ToString());
                string name      = dt.Rows[i]["name"].ToString();
                string type      =           dt.Rows[i]["type"].ToString();
                bool   notnull   =     dt.Rows[i]["notnull"].ToString() == "1";
                string dflt      =     dt.Rows[i]["dflt_value"].ToString();
                bool   pk        =           dt.Rows[i]["pk"].ToString() == "1";

                dbf.Add(new DBField {cid = cid, name = name, type = type, notnull = notnull, dflt_value = dflt, pk = pk});
            }

            bool addFK = false;
            List<string> SQLColunms = new List<string>();

            // i = -1 stands for the PK, so the key column is checked along with the fields in
            // Campos.
            for (int i = -1; i < Campos.Count; i++)
            {
                int dbf_idx = -1;
                MDCampo field = (i == -1 ? PK : Campos[i]);
                for (int x = 0; x < dbf.Count && dbf_idx == -1; x++)
                    if (dbf[x].name == field.Nome)
                        dbf_idx = x;

                // Only columns missing from the table produce a statement; existing columns with a
                // different type or default are left alone. A missing Text field Obs with NoCase
                // gives "ADD COLUMN Obs Text COLLATE NOCASE".
                if (dbf_idx == -1)
                {
                    SQLColunms.Add("ADD COLUMN " + field.Nome + " " +
                        field.Tipo.ToString() + ((field.Default != null) ? " DEFAULT " + field.Default : "") + 
                        (field.NoCase ? " COLLATE NOCASE" : ""));
                    // A missing column that carries a foreign key marks the whole change for
                    // manual handling.
                    addFK |= (field.FKTable != null && field.FKField != null);
                    continue;
                }
            }

            if (SQLColunms.Count == 0)
            {
                Mensagem = "OK";
                return true;
            }

            SQLAlter = "";
            for (int i = 0; i < SQLColunms.Count; i++)
                SQLAlter += "ALTER TABLE " + Tabela + " " + SQLColunms[i] + ";";

            // GetMetadata matches this exact text to decide whether to run the ALTERs itself; any
            // message other than "OK" or this one makes it throw.
            if (!addFK)
            {
                Log.Add(SQLAlter, "DB");
                Mensagem = "Campos alteráveis";
                return false;
            }
            Log.Add(SQLAlter + " : CONSTRAINTS! ALTERAR MANUALMENTE", "DB");
            Mensagem = "Alteração em constraints - Tabela deve ser alterada manualmente";
            return false;
        }

        /// <summary>
        /// Recupera os metadados da entidade e inicializa as variáveis da classe
        /// </summary>
        public void GetMetadata()
        {
            // DDLCreateTable doubles as the "already initialized" marker, so setup is attempted at
            // most once per T even when it fails later on.
            if (DDLCreateTable != null)
                return;

            Tabela = null;

            // When several MDElemento attributes are present, the last one read sets Tabela and
            // ManualTrigger.
            Attribute[] attribs = Attribute.GetCustomAttributes(typeof(T));
            foreach (Attribute attrib in attribs)
                if (attrib is MDElemento)
                {
                    Tabela = ((MDElemento)attrib).Tabela;
                    ManualTrigger = ((MDElemento)attrib).ManualTrigger;
                }

            if (Tabela == null)
                throw new Exception("Classe " + typeof(T).Name + " não tem atributo MDElemento.");

            PK.Nome = null;
            // Properties are read from the static Elemento instance, which is created with new
            // T().
            PropertyInfo[] propriedades = Elemento.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);

            Campos = new List<MDCampo>();
            Indices = new List<MDIndice>();
            _whereConsulta = "";

            bool PossuiIndice = false;
            int ii = 0;
            foreach (PropertyInfo prop in propriedades)
            {
                object[] attrs = prop.GetCustomAttributes(true);

                foreach (object attr in attrs)
                {

                    if (attr.GetType() == typeof(MDField))
                    {
                        MDField mdAtributo = attr as MDField;
                        if (mdAtributo == null) continue;

                        // The IntPK property becomes PK and is kept out of Campos, so it never
                        // appears in the INSERT or UPDATE column lists; the DDL declares it as
                        // INTEGER PRIMARY KEY AUTOINCREMENT.
                        if (mdAtributo.Tipo == MDTipo.IntPK)
                        {
                            PK.Nome = prop.Name;
                            PK.Tipo = MDTipo.Int;
                            PK.Default = null;
                            PK.NaoAtualiza = true;
                            PK.FKField = null;
                            PK.FKTable = null;
                            PK.Indice = ii;
                        }
                        else
                        {
                            // A CodigoERP field is always searched by equality, and is made NOCASE
                            // when it is Text.
                            MDCampo mdcam = new MDCampo
                            {
                                Indice = ii,
                                Nome = prop.Name,
                                Tipo = mdAtributo.Tipo,
                                NaoAtualiza = mdAtributo.NaoAtualiza,
                                Default = mdAtributo.Default,
                                FKTable = mdAtributo.FKTable,
                                FKField = mdAtributo.FKField,
                                CodigoERP = mdAtributo.CodigoERP,
                                DescricaoConsulta = mdAtributo.DescricaoConsulta,
                                TipoConsulta = (mdAtributo.CodigoERP ? MDCampoConsulta.Igual : mdAtributo.TipoConsulta),
                                NoCase = (mdAtributo.NoCase || (mdAtributo.CodigoERP && mdAtributo.Tipo == MDTipo.Text))
                            };
                            Campos.Add(mdcam);

                            // If several properties carry the flag, the last one in property order
                            // wins; the same holds for CampoDescricao.
                            if (mdcam.CodigoERP)
                            {
                                CodigoERP = mdcam;
                            }

                            if (mdcam.DescricaoConsulta)
                                CampoDescricao = mdcam;

                            // Each searchable field adds an OR term that holds the #CONSULTA#
                            // placeholder, which WhereConsulta later replaces.
                            switch (mdcam.TipoConsulta)
                            {
                                case MDCampoConsulta.Igual:
                                    _whereConsulta += "(" + mdcam.Nome + "='#CONSULTA#') OR ";
                                    break;
                                case MDCampoConsulta.Contem:
                                    _whereConsulta += "(" + mdcam.Nome + " LIKE '%#CONSULTA#%') OR ";
                                    break;
                            }
                        }
                        // ii counts every MDField attribute, including the PK's, so indexes follow
                        // property order.
                        ii++; // Índice em 0 = PK (Id)
                    }
                    else if (attr.GetType() == typeof(MDIndex))
                    {
                        MDIndex ind = attr as MDIndex;
                        if (ind != null)
                        {
                            Indices.Add(new MDIndice
                            {
                                Nome = prop.Name,
                                Tabela = Tabela,
                                Collate = ind.Collate,
                                Expressao = ind.Expressao,
                                Ordem = ind.Ordem,
                                Unique = ind.Unique
                            });
                            // A declared index counts for the ERP code when its expression equals
                            // the code field name, ignoring case, as CodigoERP stands at this
                            // point of the loop.
                            PossuiIndice |= (CodigoERP.Nome != null) && ind.Expressao.ToUpper() == CodigoERP.Nome.ToUpper();
                        }
                    }
                }
            }

            // Without such an index, a unique NOCASE index named Tabela_Codigo is added on the
            // code column.
            if (!PossuiIndice && CodigoERP.Nome != null)
                Indices.Add(new MDIndice
                {
                    Nome = Tabela + "_" + CodigoERP.Nome,
                    Tabela = Tabela,
                    Collate = MDIndexCollate.NoCase,
                    Expressao = CodigoERP.Nome,
                    Ordem = MDIndexOrder.ASC,
                    Unique = true                  
                });

            // Removes the trailing " OR ", which is exactly 4 characters.
            if (_whereConsulta.Length > 0)
                _whereConsulta = _whereConsulta.Substring(0, _whereConsulta.Length - 4);

            // DDL Create Table
            DDLCreateTable = "CREATE TABLE IF NOT EXISTS " + Tabela + " (";
            // For fields Nome (Text, NoCase) and IdCli (Int, FK to Cli.Id), the finished text is
            // "CREATE TABLE IF NOT EXISTS Tab (Id INTEGER PRIMARY KEY AUTOINCREMENT,Nome Text
            // COLLATE NOCASE ,IdCli Int,FOREIGN KEY(IdCli)REFERENCES Cli(Id))".
            if (PK.Nome != null) DDLCreateTable += PK.Nome + " INTEGER PRIMARY KEY AUTOINCREMENT,";
            foreach (MDCampo campo in Campos)
            {
                MDCampo camp = campo;
                DDLCreateTable += camp.Nome + " " + camp.Tipo.ToString() + ((camp.Default != null) ? " DEFAULT " + camp.Default : "") + (camp.NoCase ? " COLLATE NOCASE " : "") + ",";
            }

            foreach (MDCampo campo in Campos)
                if (campo.FKTable != null && campo.FKField != null)
                    DDLCreateTable += "FOREIGN KEY(" + campo.Nome + ")REFERENCES " + campo.FKTable + "(" + campo.FKField + "),";

            // Drops the last comma before closing the parenthesis.
            DDLCreateTable = DDLCreateTable.Remove(DDLCreateTable.Length - 1, 1) + ")";

            // SQL Select
            SQLSelect = "SELECT " + PK.Nome + ",";
            foreach (MDCampo mdc in Campos)
                SQLSelect += mdc.Nome + ",";
            // For example, "SELECT Id,Nome,IdCli FROM Tab". Get and GetToList rely on the single "
            // FROM" here when adding the hash column.
            SQLSelect = SQLSelect.Remove(SQLSelect.Length - 1, 1) + " FROM " + Tabela;

            // SQL Insert
            SQLInsert = "INSERT INTO " + Tabela + " (";
            foreach (MDCampo mdc in Campos)
                if (!mdc.NaoAtualiza)
                    SQLInsert += mdc.Nome + ",";
            // Fields marked NaoAtualiza are left out of both the column list and the value list,
            // so they take the column default on insert.
            SQLInsert = SQLInsert.Remove(SQLInsert.Length - 1, 1) + ") VALUES (";
            foreach (MDCampo mdc in Campos)
                if (!mdc.NaoAtualiza)
                    SQLInsert += "@" + mdc.Nome + ",";
            SQLInsert = SQLInsert.Remove(SQLInsert.Length - 1, 1) + ")";

            // SQL Update
            SQLUpdate = "UPDATE " + Tabela + " SET ";
            foreach (MDCampo mdc in Campos)
                if (!mdc.NaoAtualiza)
                    SQLUpdate += mdc.Nome + "=@" + mdc.Nome + ",";
            // For example, "UPDATE Tab SET Nome=@Nome,IdCli=@IdCli WHERE Id=@Id". NaoAtualiza
            // fields are never written after insert.
            SQLUpdate = SQLUpdate.Remove(SQLUpdate.Length - 1, 1) + " WHERE " + PK.Nome + "=@" + PK.Nome;

            // SQL Delete
            SQLDelete = "DELETE FROM " + Tabela + " WHERE " + PK.Nome + "=@" + PK.Nome;

            // Tenta criar a tabela caso ela não exista
            if (!DB.TabelaExiste(Tabela))
            {
                // Throwing here leaves DDLCreateTable set, so ControllerOK stays false for this T
                // instead of retrying.
                if (DB.ExecData(DDLCreateTable) < 0)
                {
                    throw new Exception("Não foi possível criar a tabela " + Tabela +
                        " na base de dados!\n\r" + DB.Mensagem);
                }
            }

            DB.TabelaDatUpdTrigger(Tabela, ManualTrigger);

            // Tenta alterar caso a estrutura dos campos estejam divergentes
            string mensagem;
            string SQLAlter;
            // Columns added to the metadata after the table was created are added here through
            // ALTER TABLE.
            CheckStruct(out mensagem, out SQLAlter);
            if (mensagem != "OK")
            {
                if (mensagem != "Campos alteráveis")
                {
                    throw new Exception(mensagem);
                }

                string[] sqls = SQLAlter.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < sqls.Length; i++)
                {
                    // A negative result whose message is "Exec OK" is treated as success.
                    if (DB.ExecData(sqls[i]) < 0 && DB.Mensagem != "Exec OK")
                    {
                        Log.Add("! " + sqls[i] + ": " + DB.Mensagem, "DB");
                        Funcoes.Erro("Há um problema de estrutura na tabela " + Tabela + "!\n\nO sistema não pôde corrigir a situação automaticamente.\nPor favor, contate o suporte Ponto Sistemas.");
                        // Returning here skips index creation and leaves the controller disabled
                        // for this T.
                        _ControllerOK = false;
                        return;
                    }
                }
            }

            foreach (MDIndice indice in Indices)
            {
                string ddl = indice.DDL();
                // The same "Exec OK" rule applies to index creation. A failure throws, and
                // ControllerOK reports it.
                if (DB.ExecData(ddl) < 0 && DB.Mensagem != "Exec OK")
                {
                    throw new Exception("Não foi possível criar o índice " + indice.Nome + " na tabela " + indice.Tabela + "\n\n" + DB.Mensagem);
                }
            }

            // Reached only when table, trigger, structure and indexes were all handled.
            _ControllerOK = true;
        }

        /// <summary>
        /// The PK is always added first, followed by one parameter per field, named as the column.
        /// An existing collection is cleared and reused.
        /// </summary>
        protected static bool GetParametros(T elemento, ref ParametrosSQL parametros)
        {
            if (parametros == null)
                parametros = new ParametrosSQL();

            parametros.Clear();
            parametros.Add(PK.Nome, elemento.Id);

            object val;

            foreach (var mdc in Campos)
            {
                PropertyInfo propInfo = elemento.GetType().GetProperty(mdc.Nome);
                val = propInfo.GetValue(elemento, null);
                // Fallback order: property value, then the field's Default, then MDTipoDefault. A
                // null Int field with no Default is therefore stored as 0.
                val = (val != null ? val : (mdc.Default != null ? mdc.Default : MDTipoDefault(mdc.Tipo)));

                if (mdc.Tipo == MDTipo.Date)
                {
                    // Date, DateTime and Time values are stored as text: yyyy-MM-dd, yyyy-MM-dd
                    // HH:mm:ss and HH:mm:ss. DateTime.Parse runs on the value's text, so it
                    // depends on the current culture.
                    var data = DateTime.Parse(val.ToString());
                    parametros.Add(mdc.Nome, data.ToString("yyyy-MM-dd"));
                }
                else if(mdc.Tipo == MDTipo.DateTime)
                {
                    var data = DateTime.Parse(val.ToString());
                    parametros.Add(mdc.Nome, data.ToString("yyyy-MM-dd HH:mm:ss"));
                }
                else if (mdc.Tipo == MDTipo.Time)
                {
                    var data = DateTime.Parse(val.ToString());
                    parametros.Add(mdc.Nome, data.ToString("HH:mm:ss"));
                }
                else
                    parametros.Add(mdc.Nome, val);                
            }
            return true;
        }

        /// <summary>
        /// Converts a value from the reader into the property's type, and returns null for NULL so
        /// the callers can decide what to do. Types not listed in the switch are returned
        /// unchanged.
        /// </summary>
        private static object AdequarTipo(PropertyInfo dataProperty, object valor)
        {
            if (valor == null || valor is DBNull) // null não é tratável
                return null;

            // A princípio se os tipos são exatamente iguais, não há necessidade de converter
            if (valor.GetType().FullName == dataProperty.PropertyType.FullName)
                return valor;

            string propertyTypeName = dataProperty.PropertyType.FullName;
            string valorTypeName = valor.GetType().FullName;

            switch (propertyTypeName)
            {
                case "System.String":
                    if (string.Compare(valorTypeName, "System.Byte[]", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        valor = Encoding.UTF8.GetString((byte[])valor);
                    }
                    else
                        valor = Convert.ToString(valor);
                    break;

                case "System.Int32":
                    // An Int64 at or above int.MaxValue is clamped; 5000000000 becomes 2147483647.
                    // Smaller values go to Convert.ToInt32, which throws OverflowException below
                    // int.MinValue.
                    valor = valorTypeName == "System.Int64" ? ((long)valor < int.MaxValue ? Convert.ToInt32(valor) : int.MaxValue) : Convert.ToInt32(valor);
                    break;
                case "System.Int64":
                    long retLong = 0;
                    // Text that does not parse becomes 0 through TryParse; for example, "12a"
                    // yields 0.
                    if (valorTypeName == "System.String")
                    {
                        long.TryParse((string)valor, out retLong);
                        valor = retLong;
                    }
                    else
                        valor = Convert.ToInt64(valor);
                    break;
                case "System.Decimal":
                    // Only Double is converted to Decimal; any other source type is left as it is.
                    if (valorTypeName == "System.Double")
                        valor = Convert.ToDecimal(valor);
                    break;
            }
            return valor;
        }

        /// <summary>
        /// A linear, case-sensitive scan of column names that returns -1 when no column matches.
        /// This lets callers test optional columns such as HashOK without catching exceptions.
        /// </summary>
        private static int FieldIndex(SQLiteDataReader dataReader, string nomeField)
        {
            for (int i = 0; i < dataReader.FieldCount; i++)
                if (dataReader.GetName(i) == nomeField)
                    return i;
            return -1;
        }

        /// <summary>
        /// Returns the ok flag, so callers can write return SetSQLStat(false, ...) in one step. The
        /// command is replaced only when one is given.
        /// </summary>
        private static bool SetSQLStat(bool ok, string mensagem, string comando = null)
        {
            _sqlOK = ok;
            if (comando != null)
                _sqlComando = comando;
            _sqlMensagem = mensagem;

            return _sqlOK;
        }

        /// <summary>
        /// Static state of the closed generic type: each T gets its own copy, filled once by
        /// GetMetadata and read by every static operation.
        /// </summary>
        protected static List<MDCampo> Campos;
        protected static string DDLCreateTable;
        protected static List<MDIndice> Indices;
        protected static string ManualTrigger;
        protected static MDCampo PK;
        protected static string SQLDelete;
        protected static string SQLInsert;
        protected static string SQLSelect;
        protected static string SQLUpdate;
        protected static string Tabela;
        /// <summary>
        /// A null Nome marks that no field has this role. GetToList and GetFromCodigo test it
        /// before using the field.
        /// </summary>
        protected static MDCampo CampoDescricao = new MDCampo() { Nome = null };
        protected static MDCampo CodigoERP = new MDCampo() { Nome = null };
        /// <summary>
        /// An instance used only to read the properties of T by reflection.
        /// </summary>
        protected static T Elemento = new T();
        /// <summary>
        /// The WHERE template built by GetMetadata; it is empty when no field is searchable.
        /// </summary>
        private static string _whereConsulta = "";
       
    }
}

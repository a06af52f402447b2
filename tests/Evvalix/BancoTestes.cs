/*
 * Exercises the database layer against a real SQLite file in the temporary program folder. Conexao
 * opens, checks and closes the connection, and DB runs commands, queries, transactions, triggers
 * and the backup. All tests share one static connection and database. The assembly-wide
 * CollectionBehavior setting turns off parallel test runs. Each test creates or drops its own
 * tables rather than relying on rows left by another test.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Windows.Forms;
using Evvalix;
using Xunit;

namespace Testes.Evvalix
{
    public class BancoTestes
    {
        public BancoTestes()
        {
            // Reading Ambiente.Pasta runs Ambiente's static constructor, which points Base.AppPath
            // at a fresh temporary folder. This must happen before Conexao first touches the
            // database, or the file would be opened in another folder.
            Assert.NotNull(Ambiente.Pasta);
        }

        [Fact]
        public void E1_Conexao_abre_o_banco_na_pasta_do_programa()
        {
            // Closing first makes AbrirConexao do a full open, so the integrity message checked
            // below comes from this call.
            Conexao.FecharConexao();
            Assert.True(Conexao.AbrirConexao(), Conexao.Mensagem);
            Assert.True(File.Exists(Path.Combine(Base.AppPath, "db.sqlite")));
            Assert.True(Conexao.Aberta);
            Assert.Contains("Integridade OK", Conexao.Mensagem);
            Conexao.FecharConexao();
            Assert.False(Conexao.Aberta);
            // Assigning true to Aberta is expected to reopen the connection, which leaves it open
            // for the tests that follow.
            Conexao.Aberta = true;
            Assert.True(Conexao.Aberta);
        }

        [Fact]
        public void E2_Transacoes()
        {
            DB.ExecData("CREATE TABLE IF NOT EXISTS TRANS (Id INTEGER PRIMARY KEY, Nome Text)");
            Assert.True(Conexao.BeginTransaction("teste"));
            Assert.True(Conexao.TransacaoAberta());
            DB.ExecData("INSERT INTO TRANS (Nome) VALUES ('desfeito')");
            Assert.True(Conexao.RollbackTransaction());
            // QueryOne serves as a yes/no check on a COUNT(*): false means zero rows, so the
            // rolled-back insert left nothing behind.
            Assert.False(DB.QueryOne("SELECT COUNT(*) FROM TRANS WHERE Nome='desfeito'"));

            Assert.True(Conexao.BeginTransaction("teste"));
            DB.ExecData("INSERT INTO TRANS (Nome) VALUES ('gravado')");
            Assert.True(Conexao.CommitTransaction());
            Assert.True(DB.QueryOne("SELECT COUNT(*) FROM TRANS WHERE Nome='gravado'"));

            // A second commit with no open transaction returns false and sets this exact message
            // instead of throwing.
            Assert.False(Conexao.CommitTransaction());
            Assert.Equal("Transação não está aberta.", Conexao.Mensagem);
        }

        [Fact]
        public void E3_ExecData_e_consultas()
        {
            DB.ExecData("DROP TABLE IF EXISTS CLIENTE");
            // ExecData returns the number of affected rows, or -1 when the statement fails.
            Assert.NotEqual(-1, DB.ExecData("CREATE TABLE CLIENTE (Id INTEGER PRIMARY KEY AUTOINCREMENT, Nome Text, DatUpd DateTime)"));
            Assert.True(DB.TabelaExiste("CLIENTE"));
            Assert.False(DB.TabelaExiste("NAOEXISTE"));
            Assert.Equal(1, DB.ExecData("INSERT INTO CLIENTE (Nome) VALUES (@nome)", new ParametrosSQL("@nome", "Ana")));
            using (var cmd = new SQLiteCommand())
            {
                cmd.Parameters.Add(new SQLiteParameter("@nome", "Bia"));
                // Parameters may also come as a SQLiteParameterCollection; the command here only
                // holds them.
                Assert.Equal(1, DB.ExecData("INSERT INTO CLIENTE (Nome) VALUES (@nome)", cmd.Parameters));
            }
            // Two inserts into a freshly created AUTOINCREMENT table, so the last id is 2.
            Assert.Equal(2, DB.LastId("CLIENTE"));

            // With a reader the return value is 1 rather than a row count, and the caller closes
            // the reader.
            Assert.Equal(1, DB.QueryData("SELECT Nome FROM CLIENTE ORDER BY Id", out SQLiteDataReader r));
            var nomes = new List<string>();
            while (r.Read()) nomes.Add(r.GetString(0));
            r.Close();
            Assert.Equal(new[] { "Ana", "Bia" }, nomes);

            // The DataTable overload returns the number of rows read, here 2.
            Assert.Equal(2, DB.QueryData("SELECT * FROM CLIENTE", out DataTable dt));
            Assert.Equal("Bia", dt.Rows[1]["Nome"]);
            // No matching row gives 0 and a null table, not an empty one.
            Assert.Equal(0, DB.QueryData("SELECT * FROM CLIENTE WHERE Nome=@n", out DataTable vazio, new ParametrosSQL("@n", "Zé")));
            Assert.Null(vazio);

            Assert.Equal(1, DB.QueryScalar("SELECT Nome FROM CLIENTE WHERE Id=@id", out object o, new ParametrosSQL("@id", 2)));
            Assert.Equal("Bia", o);
            Assert.True(DB.QueryOne("SELECT COUNT(*) FROM CLIENTE"));
            Assert.False(DB.QueryOne("SELECT COUNT(*) FROM CLIENTE WHERE Nome='Zé'"));

            Assert.False(DB.TabelaDatUpdTrigger("CLIENTE"));
            // Without SQL the call reports false because no trigger exists yet; with SQL it
            // creates the trigger. The trigger writes a fixed DatUpd, which reads back as a
            // DateTime because the column is declared DateTime.
            Assert.True(DB.TabelaDatUpdTrigger("CLIENTE", "CREATE TRIGGER IF NOT EXISTS CLIENTE_DATUPD AFTER UPDATE OF Nome ON CLIENTE BEGIN UPDATE CLIENTE SET DatUpd='2020-01-02 00:00:00' WHERE Id=NEW.Id; END"));
            DB.ExecData("UPDATE CLIENTE SET Nome='Ana Maria' WHERE Id=1");
            DB.QueryScalar("SELECT DatUpd FROM CLIENTE WHERE Id=1", out o);
            Assert.Equal(new DateTime(2020, 1, 2), o);

            // Failures don't throw: the call returns -1, Sucesso turns false and Mensagem carries
            // SQLite's error text.
            Assert.Equal(-1, DB.ExecData("INSERT INTO NAOEXISTE VALUES (1)"));
            Assert.False(DB.Sucesso);
            Assert.Contains("no such table", DB.Mensagem);
            // A syntax error also yields -1 and a null reader.
            Assert.Equal(-1, DB.QueryData("SELEC x", out SQLiteDataReader r2));
            Assert.Null(r2);
            Assert.Equal(-1, DB.QueryScalar("SELECT x FROM NAOEXISTE", out o));
        }

        [Fact]
        public void E6_Backup_grava_arquivo_e_limpa_tabelas_antigas()
        {
            DB.ExecData("DROP TABLE IF EXISTS PRODUTOESTOQUE");
            DB.ExecData("DROP TABLE IF EXISTS ARQUIVO");
            DB.ExecData("CREATE TABLE PRODUTOESTOQUE (Id INTEGER PRIMARY KEY, DATMOV DateTime)");
            DB.ExecData("CREATE TABLE ARQUIVO (Id INTEGER PRIMARY KEY, DATCRI DateTime)");
            // Each table gets three rows with different dates. After the backup each table is
            // expected to hold two, so the backup removes one row from each as part of its run.
            DB.ExecData("INSERT INTO PRODUTOESTOQUE (DATMOV) VALUES ('2024-03-01 10:00:00'),('2024-03-02 08:00:00'),('2024-03-02 18:00:00')");
            DB.ExecData("INSERT INTO ARQUIVO (DATCRI) VALUES ('2024-01-01 10:00:00'),('2024-02-20 10:00:00'),('2024-03-02 10:00:00')");
            // The destino subfolder does not exist yet, so DoBackup has to create it.
            string pasta = Path.Combine(Ambiente.Nova("bkp"), "destino");

            // Viu confirms that a WWindow was shown while DoBackup ran; UltimoErro serves as the
            // failure message.
            Assert.True(Dialogo.Viu<WWindow>(() => Assert.True(BackupDB.DoBackup(pasta), BackupDB.UltimoErro)));

            Assert.True(BackupDB.UltimoSucesso);
            Assert.True(File.Exists(BackupDB.UltimoDestino));
            Assert.Equal(pasta, Path.GetDirectoryName(BackupDB.UltimoDestino));
            Assert.Equal(2, Convert.ToInt32(Scalar("SELECT COUNT(*) FROM PRODUTOESTOQUE")));
            Assert.Equal(2, Convert.ToInt32(Scalar("SELECT COUNT(*) FROM ARQUIVO")));
            // No form may remain open once the backup has returned.
            Assert.Equal(0, Application.OpenForms.Count);
        }

        /// <summary>
        /// Helper that returns only the scalar value and ignores QueryScalar's status code.
        /// </summary>
        static object Scalar(string sql)
        {
            DB.QueryScalar(sql, out object o);
            return o;
        }
    }
}

/*
 * Drives the generic attribute-mapped persistence layer with three entity types. GSController<T>
 * creates or updates each table from the MD attributes, then saves, reads, searches, deletes and
 * hashes rows. Fornecedor and Vendedor tables are first built by hand: one tests adding a missing
 * column, the other tests the metadata check. All state lives in one shared SQLite database, and
 * Base.LoginUser supplies the user ids stored on saved rows.
 */
using Evvalix.Extensões;
using System.Collections.Generic;
using Evvalix;
using Xunit;

namespace Testes.Evvalix
{
    /// <summary>
    /// Maps to table PRODUTO. The tests expect an index PRODUTO_Codigo for the ERP code and an
    /// index named Descricao on the description.
    /// </summary>
    [MDElemento("PRODUTO")]
    public class Produto : GSElemento
    {
        /// <summary>
        /// Marked as the ERP code, which GetFromCodigo and GetToListConsulta search on.
        /// </summary>
        [MDField(MDTipo.Text, CodigoERP = true)]
        public string Codigo { get; set; }

        /// <summary>
        /// Marked as the lookup text: DescricaoConsulta returns it, and GetToListConsulta matches
        /// it with a contains search.
        /// </summary>
        [MDField(MDTipo.Text, DescricaoConsulta = true, TipoConsulta = MDCampoConsulta.Contem)]
        [MDIndex("Descricao", Collate = MDIndexCollate.NoCase)]
        public string Descricao { get; set; }

        [MDField(MDTipo.Float, Default = "0")]
        public double Preco { get; set; }
    }

    /// <summary>Entidade cuja tabela já existe sem a coluna Observacao.</summary>
    [MDElemento("FORNECEDOR")]
    public class Fornecedor : GSElemento
    {
        [MDField(MDTipo.Text)]
        public string Nome { get; set; }

        [MDField(MDTipo.Text)]
        public string Observacao { get; set; }
    }

    /// <summary>Entidade cuja tabela já existe com a PK fora da primeira coluna.</summary>
    [MDElemento("VENDEDOR")]
    public class Vendedor : GSElemento
    {
        [MDField(MDTipo.Text)]
        public string Nome { get; set; }
    }

    public class GSControllerTestes
    {
        public GSControllerTestes()
        {
            // Touching Ambiente first sets Base.AppPath, so the database opens in the temporary
            // folder.
            Assert.NotNull(Ambiente.Pasta);
        }

        static Produto Novo(string codigo, string descricao, double preco)
        {
            var p = new Produto { Codigo = codigo, Descricao = descricao, Preco = preco };
            // Put inserts an entity that has no Id yet and fills in the new Id; SQLMensagem gives
            // the reason on failure.
            Assert.True(GSController<Produto>.Put(p), GSController<Produto>.SQLMensagem);
            return p;
        }

        [Fact]
        public void E4_Cria_tabela_grava_le_consulta_e_apaga()
        {
            // Reading ControllerOK makes the controller build or check the table, so the table and
            // both indexes exist afterwards.
            Assert.True(GSController<Produto>.ControllerOK);
            Assert.True(DB.TabelaExiste("PRODUTO"));
            Assert.True(DB.QueryOne("SELECT COUNT(*) FROM sqlite_master WHERE type='index' AND name='Descricao'"));
            Assert.True(DB.QueryOne("SELECT COUNT(*) FROM sqlite_master WHERE type='index' AND name='PRODUTO_Codigo'"));
            Assert.True(GSController<Produto>.MetadataOK(out string msg), msg);

            // The logged-in user's Id is stored in IdUsuCri and IdUsuLogado, and both read back as
            // 7 below.
            Base.LoginUser = new LoginUser { Id = 7, Nome = "teste" };
            var p = Novo("A1", "Parafuso sextavado", 1.5);
            Assert.True(p.Id > 0);
            Novo("B2", "Porca", 0.25);
            Novo("C3", "Arruela lisa", 0.1);
            long id = p.Id;
            p.Preco = 2.5;
            // A second Put on the same object updates its row instead of inserting, so the Id
            // stays the same.
            Assert.True(GSController<Produto>.Put(p));
            Assert.Equal(id, p.Id);

            Produto lido = null;
            Assert.True(GSController<Produto>.Get(ref lido, id));
            Assert.Equal(2.5, lido.Preco);
            Assert.Equal("Parafuso sextavado", lido.DescricaoConsulta);
            Assert.Equal(7, lido.IdUsuCri);
            Assert.Equal(7, lido.IdUsuLogado);

            Produto x = null;
            // Two products cost under 1: B2 at 0.25 and C3 at 0.1. GetFirst returns B2, the one
            // saved first.
            Assert.True(GSController<Produto>.GetFirst(ref x, "Preco < 1"));
            Assert.Equal("B2", x.Codigo);
            x = null;
            // With a null filter GetLast takes the last row of the whole table, C3. With a filter
            // nothing matches, it returns false.
            Assert.True(GSController<Produto>.GetLast(ref x, null));
            Assert.Equal("C3", x.Codigo);
            Assert.False(GSController<Produto>.GetLast(ref x, "Preco > 1000"));
            x = null;
            // The code lookup ignores case: "b2" finds B2, while an unknown code returns false.
            Assert.True(GSController<Produto>.GetFromCodigo(ref x, "b2"));
            Assert.Equal("Porca", x.Descricao);
            x = null;
            Assert.False(GSController<Produto>.GetFromCodigo(ref x, "Z9"));

            Assert.True(GSController<Produto>.GetToList(out List<Produto> baratos, "Preco < 1"));
            Assert.Equal(2, baratos.Count);
            // The search matches the code "a1" regardless of case and, through the contains
            // search, finds "LISA" inside "Arruela lisa". No match, or an empty search, returns
            // false.
            Assert.True(GSController<Produto>.GetToListConsulta(out List<Produto> porCodigo, "a1"));
            Assert.Single(porCodigo);
            Assert.True(GSController<Produto>.GetToListConsulta(out List<Produto> contem, "LISA"));
            Assert.Equal("C3", Assert.Single(contem).Codigo);
            Assert.False(GSController<Produto>.GetToListConsulta(out List<Produto> nada, "xyz"));
            Assert.False(GSController<Produto>.GetToListConsulta(out nada, ""));

            var semDescricao = new Produto { Codigo = "N1" };
            // A null Descricao is written as an empty string. The raw INSERT below leaves it NULL
            // instead, which reads back as a null DescricaoConsulta and must not break GetToList.
            Assert.True(GSController<Produto>.Put(semDescricao));
            Assert.True(DB.QueryOne("SELECT COUNT(*) FROM PRODUTO WHERE Codigo='N1' AND Descricao=''"));
            DB.ExecData("INSERT INTO PRODUTO (Codigo) VALUES ('N2')");
            x = null;
            Assert.True(GSController<Produto>.GetFromCodigo(ref x, "N2"));
            Assert.Null(x.DescricaoConsulta);
            Assert.True(GSController<Produto>.GetToList(out List<Produto> nulos, "Codigo='N2'"));
            Assert.Single(nulos);

            // After the delete, Get fails with the message "Id não encontrado"; deleting an entity
            // that was never saved fails too.
            Assert.True(GSController<Produto>.Delete(lido));
            x = null;
            Assert.False(GSController<Produto>.Get(ref x, id));
            Assert.Equal("Id não encontrado", GSController<Produto>.SQLMensagem);
            Assert.False(GSController<Produto>.Delete(new Produto()));
        }

        [Fact]
        public void E4_CheckStruct_adiciona_coluna_nova()
        {
            DB.ExecData("DROP TABLE IF EXISTS FORNECEDOR");
            // The table has every column the controller expects except Observacao, so reading
            // ControllerOK must add just that column.
            DB.ExecData("CREATE TABLE FORNECEDOR (Id INTEGER PRIMARY KEY AUTOINCREMENT, Nome Text, DatUpd DateTime, IdUsuCri Int, IdUsuLogado Int, HashNo Int)");
            Assert.True(GSController<Fornecedor>.ControllerOK);
            Assert.True(DB.QueryOne("SELECT COUNT(*) FROM pragma_table_info('FORNECEDOR') WHERE name='Observacao'"));
            var f = new Fornecedor { Nome = "ACME", Observacao = "nova" };
            Assert.True(GSController<Fornecedor>.Put(f));
            Fornecedor lido = null;
            Assert.True(GSController<Fornecedor>.Get(ref lido, f.Id));
            Assert.Equal("nova", lido.Observacao);
        }

        [Fact]
        public void E4_MetadataOK_acusa_PK_fora_do_lugar()
        {
            DB.ExecData("DROP TABLE IF EXISTS VENDEDOR");
            // Id sits in the second column; the controller still works, but MetadataOK reports the
            // misplaced key.
            DB.ExecData("CREATE TABLE VENDEDOR (Nome Text, Id INTEGER PRIMARY KEY AUTOINCREMENT, DatUpd DateTime, IdUsuCri Int, IdUsuLogado Int, HashNo Int)");
            Assert.True(GSController<Vendedor>.ControllerOK);
            Assert.False(GSController<Vendedor>.MetadataOK(out string msg));
            Assert.Contains("Primeiro campo não é PK", msg);
        }

        [Fact]
        public void E5_Hash_dos_registros()
        {
            // HashMD5 and HashCRC are SQL functions available on the connection and give the same
            // results as the ToMD5 and ToCRC string extensions.
            Assert.True(DB.QueryScalar("SELECT HashMD5('abc')", out object md5) > 0);
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", md5);
            DB.QueryScalar("SELECT HashCRC('123456789')", out object crc);
            Assert.Equal("123456789".ToCRC(), System.Convert.ToInt32(crc));

            Assert.True(GSController<Produto>.ControllerOK);
            var p = Novo("H1", "Hash", 3);
            Assert.True(GSController<Produto>.HashOK(p));
            // HashesUpdate returns a positive count here, since at least the product just saved
            // exists.
            Assert.True(GSController<Produto>.HashesUpdate() > 0);

            // Updating through raw SQL bypasses the controller, so the stored hash no longer
            // matches the row.
            DB.ExecData("UPDATE PRODUTO SET Preco=99 WHERE Id=" + p.Id);
            Assert.False(GSController<Produto>.HashOK(p));
            Produto lido = null;
            // With IncluiHash the read also fills the entity's HashOK flag, which is false for the
            // altered row.
            Assert.True(GSController<Produto>.Get(ref lido, p.Id, IncluiHash: true));
            Assert.False(lido.HashOK);

            // HashUpdate takes either the entity or just its Id. Both recompute the stored hash,
            // and a fresh read then reports it valid.
            Assert.True(GSController<Produto>.HashUpdate(ref lido));
            Assert.True(GSController<Produto>.HashOK(lido));
            DB.ExecData("UPDATE PRODUTO SET Descricao='x' WHERE Id=" + p.Id);
            Assert.True(GSController<Produto>.HashUpdate(p.Id));
            lido = null;
            Assert.True(GSController<Produto>.Get(ref lido, p.Id, IncluiHash: true));
            Assert.True(lido.HashOK);
        }
    }
}

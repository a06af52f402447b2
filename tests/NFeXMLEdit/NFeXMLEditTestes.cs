/*
 * Tests the NFeXMLEdit editor of NF-e item data. FormPrincipal loads an XML file into a grid and
 * saves edited tax values back to the file. Det maps one det element's values to properties that
 * write straight into that element. Copia makes a fresh working copy of either the bundled sample
 * or the given text, and Valor reads a value by a slash path so the saved XML can be checked field
 * by field.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using NFeXMLEdit;
using Xunit;

namespace Testes.NFeXMLEdit
{
    public class NFeXMLEditTestes
    {
        static readonly XNamespace xn = "http://www.portalfiscal.inf.br/nfe";

        static string Copia(string conteudo = null)
        {
            string arquivo = Path.Combine(Ambiente.Nova("nfe"), "nfe.xml");
            string origem = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "dados", "nfe_exemplo.xml");
            if (conteudo == null) File.Copy(origem, arquivo); else File.WriteAllText(arquivo, conteudo);
            return arquivo;
        }

        static DataGridView Grade(FormPrincipal f) => (DataGridView)f.Controls["grid"];

        static string Valor(XElement det, string caminho) =>
            caminho.Split('/').Aggregate(det, (e, n) => n == "*" ? e.Elements().First() : e.Element(xn + n)).Value;

        [Fact]
        public void N1_Abre_edita_grava_e_reabre()
        {
            string arquivo = Copia();
            using (var f = new FormPrincipal(arquivo))
            {
                f.Show();
                DataGridView g = Grade(f);
                Assert.Equal(2, g.Rows.Count);
                Assert.Equal(1, g.Rows[0].Cells["nItem"].Value);
                Assert.Equal("1002", g.Rows[1].Cells["cProd"].Value);
                Assert.Equal("PORCA SEXTAVADA 1/4", g.Rows[1].Cells["xProd"].Value);
                Assert.Equal(15.00m, g.Rows[0].Cells["vProd"].Value);
                Assert.Equal(0.18m, g.Rows[1].Cells["vICMSST"].Value);
                // Identifying columns such as cProd are read-only, while value columns such as
                // vProd can be edited.
                Assert.True(g.Columns["cProd"].ReadOnly);
                Assert.False(g.Columns["vProd"].ReadOnly);

                DataGridViewRow r = g.Rows[0];
                r.Cells["vProd"].Value = 16.25m;
                r.Cells["vDesc"].Value = 1.75m;
                r.Cells["vICMS"].Value = 2.93m;
                r.Cells["vPIS"].Value = 0.27m;
                r.Cells["vCOFINS"].Value = 1.24m;
                g.Rows[1].Cells["vICMSST"].Value = 0.2m;
                ((Button)f.Controls["salvar"]).PerformClick();
            }

            // The saved file is read back without the form, to prove the values reached the XML.
            XElement[] dets = XDocument.Load(arquivo).Descendants(xn + "det").ToArray();
            Assert.Equal("16.25", Valor(dets[0], "prod/vProd"));
            Assert.Equal("1.75", Valor(dets[0], "prod/vDesc"));
            Assert.Equal("2.93", Valor(dets[0], "imposto/ICMS/*/vICMS"));
            Assert.Equal("0.27", Valor(dets[0], "imposto/PIS/*/vPIS"));
            Assert.Equal("1.24", Valor(dets[0], "imposto/COFINS/*/vCOFINS"));
            // The expected PIS base of 14.50 equals the new vProd minus vDesc: 16.25 − 1.75.
            Assert.Equal("14.50", Valor(dets[0], "imposto/PIS/*/vBC"));
            // vICMSST is written as "0.2", exactly as the decimal was entered.
            Assert.Equal("0.2", Valor(dets[1], "imposto/ICMS/*/vICMSST"));
            Assert.Equal("6.00", Valor(dets[1], "imposto/ICMS/*/vBCST"));

            // Reopening the file shows that the grid reads back what was saved.
            using (var f = new FormPrincipal(arquivo))
            {
                f.Show();
                DataGridView g = Grade(f);
                Assert.Equal(16.25m, g.Rows[0].Cells["vProd"].Value);
                Assert.Equal(1.24m, g.Rows[0].Cells["vCOFINS"].Value);
                Assert.Equal(0.2m, g.Rows[1].Cells["vICMSST"].Value);
            }
        }

        [Fact]
        public void N1_Documento_sem_itens()
        {
            // A document whose infNFe has no det elements must open with an empty grid.
            string arquivo = Copia("<nfeProc xmlns=\"http://www.portalfiscal.inf.br/nfe\"><NFe><infNFe/></NFe></nfeProc>");
            using (var f = new FormPrincipal(arquivo))
            {
                f.Show();
                Assert.Equal(0, Grade(f).Rows.Count);
            }
        }

        [Fact]
        public void N1_Det_escreve_cada_imposto_no_seu_grupo()
        {
            XElement det = XDocument.Load(Copia()).Descendants(xn + "det").First();
            // Each property set writes into the parsed det element itself, so the checks read that
            // element directly.
            var d = new Det(det) { vBC = 1m, pICMS = 2m, vBC_PIS = 3m, vBC_COFINS = 4m, pCOFINS = 5m };
            Assert.Equal("1", Valor(det, "imposto/ICMS/*/vBC"));
            Assert.Equal("2", Valor(det, "imposto/ICMS/*/pICMS"));
            Assert.Equal("3", Valor(det, "imposto/PIS/*/vBC"));
            Assert.Equal("4", Valor(det, "imposto/COFINS/*/vBC"));
            Assert.Equal("5", Valor(det, "imposto/COFINS/*/pCOFINS"));
            // vBC must land only in the ICMS group, never as a child of prod.
            Assert.Null(det.Element(xn + "prod").Element(xn + "vBC"));
        }

        [Fact]
        public void N1_Det_item_sem_ICMS_em_cultura_com_ponto_decimal()
        {
            XElement det = XDocument.Load(Copia()).Descendants(xn + "det").First();
            det.Element(xn + "imposto").Element(xn + "ICMS").Remove();
            CultureInfo anterior = Thread.CurrentThread.CurrentCulture;
            // The en-US culture uses a point as its decimal separator, and values must still parse
            // correctly. The culture is restored in finally so other tests are not affected.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            try
            {
                var d = new Det(det);
                Assert.Equal(15.00m, d.vProd);
                // With the ICMS group removed, vICMS reads as zero instead of failing.
                Assert.Equal(0m, d.vICMS);
                Assert.Equal(7.60m, d.pCOFINS);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = anterior;
            }
        }

        [Fact]
        public void N2_Autocom_sem_bases_no_Linux()
        {
            // With no Autocom base present, the setters are ignored: Base reads back '0' and
            // Filial reads back empty.
            Assert.False(Autocom.DefaultBase());
            Autocom.Base = 'c';
            Assert.Equal('0', Autocom.Base);
            Autocom.Filial = "001";
            Assert.Equal("", Autocom.Filial);
            Assert.False(Autocom.IsOK());
            Assert.Equal("", Autocom.PathFilial);
        }
    }
}

/*
 * Checks the license type and the string and number extensions. It covers license serialization
 * with its signature and field checks, check digits, and CPF/CNPJ recognition and formatting. It
 * also covers e-mail checks, CRC and MD5 hashes, hash suffixes on text and GZip round trips.
 */
using System;
using System.IO;
using Evvalix.Extensões;
using Evvalix.Licenciamento;
using Xunit;

namespace Testes.Evvalix
{
    public class ExtensoesTestes
    {
        /// <summary>
        /// A license that passes every check in Unserialize; tests change one field at a time to
        /// reach each rejection message.
        /// </summary>
        static Licença NovaLicenca() => new Licença
        {
            Sistema = "EVVALIX",
            Restricoes = RestriçõesLicença.Completa | RestriçõesLicença.MultiUsuario,
            Cliente = "Comercio Exemplo Ltda",
            Documento = "11.222.333/0001-81",
            DataLimite = new DateTime(2030, 5, 31),
            HashHardware = "ABC123"
        };

        [Fact]
        public void E7_Licenca_serializa_grava_e_le()
        {
            Licença l = NovaLicenca();
            string s = l.Serialize();
            var lida = new Licença();
            Assert.True(lida.Unserialize(s, out string msg), msg);
            Assert.Equal(l.Sistema, lida.Sistema);
            Assert.Equal(l.Restricoes, lida.Restricoes);
            Assert.Equal(l.Cliente, lida.Cliente);
            Assert.Equal(l.Documento, lida.Documento);
            // Only the date part is compared, since the value read back may carry a time.
            Assert.Equal(l.DataLimite, lida.DataLimite.Date);
            Assert.Equal(l.HashHardware, lida.HashHardware);

            string arquivo = Path.Combine(Ambiente.Nova("lic"), "licenca.lic");
            Assert.True(l.SaveToFile(arquivo));
            var doArquivo = new Licença();
            Assert.True(doArquivo.LoadFromFile(arquivo));
            Assert.Equal(l.Cliente, doArquivo.Cliente);
            // Loading from a path that does not exist returns false.
            Assert.False(new Licença().LoadFromFile(arquivo + ".x"));

            // Gerar on a blank license is expected to fail.
            Assert.False(new Licença().Gerar(DateTime.Today.AddYears(1)));
        }

        [Fact]
        public void E7_Licenca_invalida()
        {
            string s = NovaLicenca().Serialize();
            // Changing the hardware hash inside the serialized text breaks the signature check.
            Assert.False(new Licença().Unserialize(s.Replace("ABC123", "ABC124"), out string msg));
            Assert.Equal("Assinatura inválida", msg);
            // For an empty string only the false result is checked, not the message.
            Assert.False(new Licença().Unserialize("", out msg));
            Assert.False(new Licença().Unserialize("a|b", out msg));
            Assert.Equal("String serializada inválida", msg);

            Licença l = NovaLicenca();
            l.Documento = "11.222.333/0001-82";
            // A correctly signed license is still rejected when the CNPJ check digits are wrong,
            // so validation covers the field contents and not just the signature.
            Assert.False(new Licença().Unserialize(l.Serialize(), out msg));
            Assert.Equal("Documento do cliente é inválido", msg);
            l = NovaLicenca();
            l.Restricoes = 0;
            Assert.False(new Licença().Unserialize(l.Serialize(), out msg));
            Assert.Equal("Sem restrições válidas", msg);
        }

        [Fact]
        public void E8_Digitos_verificadores()
        {
            // The expected digits fit a weighted modulo-11 sum with weights 2 to 9 from the right.
            // For 123: 3×2+2×3+1×4=16, 16 mod 11=5, 11−5=6. For 104 the result 11−1=10 is expected
            // as 0.
            Assert.Equal(6, 123L.DV());
            Assert.Equal(7, 123456789L.DV());
            Assert.Equal(0, 104L.DV());
            // The Numerologia expectations fit a repeated digit sum: 1+2+3=6, and 99999 gives 45,
            // then 4+5=9.
            Assert.Equal(6, 123.DV(ExtDV.TipoDV.Numerologia));
            Assert.Equal(9, 99999L.DV(ExtDV.TipoDV.Numerologia));
            // CheckDV compares the last digit with the digit computed for the rest: 123 gives 6,
            // so 1236 passes and 1239 fails.
            Assert.True(1236L.CheckDV());
            Assert.False(1239L.CheckDV());
            Assert.True(999999L.CheckDV(ExtDV.TipoDV.Numerologia));
            // A single digit, with nothing before it to check, is not accepted.
            Assert.False(5L.CheckDV());
        }

        [Fact]
        public void E9_Documentos()
        {
            Assert.Equal(TipoDocumento.CPF, "529.982.247-25".Documento());
            Assert.Equal(TipoDocumento.CPFInvalido, "529.982.247-26".Documento());
            Assert.Equal(TipoDocumento.CNPJ, "11222333000181".Documento());
            Assert.Equal(TipoDocumento.CNPJInvalido, "11222333000180".Documento());
            Assert.Equal(TipoDocumento.Erro, "123".Documento());
            Assert.Equal("CPF:529.982.247-25", "52998224725".Documento(true));
            Assert.Equal("11.222.333/0001-81", "11222333000181".Documento(false));
            Assert.Equal("Documento:123", "123".Documento(true));
            Assert.True("52998224725".DocumentoValido());
            Assert.False("11222333000180".DocumentoValido());
        }

        [Fact]
        public void E10_Email()
        {
            Assert.True("joao.silva@empresa.com.br".IsValidEmail());
            Assert.False("joao@@empresa".IsValidEmail());
            Assert.False("sem-arroba.com".IsValidEmail());
            Assert.False("".IsValidEmail());
        }

        [Fact]
        public void E11_CRC_MD5_e_hash_no_texto()
        {
            // The two expectations pair a hex string with an int whose bytes run in the opposite
            // order; an empty string gives 0.
            Assert.Equal("e3069283", "123456789".CRCHash());
            Assert.Equal(unchecked((int)0x839206e3), "123456789".ToCRC());
            Assert.Equal(0, "".ToCRC());
            // The MD5 digest of "abc" in lowercase hex.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", "abc".ToMD5());
            string h = "texto".AddHash();
            Assert.Equal("texto" + "texto".CRCHash(), h);
            Assert.True(h.HashOK());
            // AddHash leaves an already hashed string unchanged, and NoHash strips the suffix to
            // give back the original text.
            Assert.Equal(h, h.AddHash());
            Assert.Equal("texto", h.NoHash());
            // A prefix changes the text so the suffix no longer matches. A string too short to
            // hold a suffix is not valid, and NoHash returns it as is.
            Assert.False(("x" + h).HashOK());
            Assert.False("curto".HashOK());
            Assert.Equal("curto", "curto".NoHash());
        }

        [Fact]
        public void E12_GZip()
        {
            string s = "Ação e coração " + new string('x', 5000);
            byte[] z = s.ToGZip();
            // 5000 repeated characters must compress below 200 bytes, and the accented text must
            // survive the round trip unchanged.
            Assert.True(z.Length < 200);
            Assert.Equal(s, z.FromGZip());
        }
    }
}

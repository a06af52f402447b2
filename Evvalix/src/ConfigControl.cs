using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace Evvalix
{
    /// <summary>
    /// Segura: as chaves marcadas como Criptografado ficam no arquivo cifradas (ProtectedData da máquina, base64)
    /// </summary>
    public enum TipoConfig { Nenhum, Segura }

    /// <summary>
    /// Chave de configuração: seção, valor padrão e nome da chave (o nome da propriedade se omitido)
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class CFChave : Attribute
    {
        public CFChave(string secao, object padrao = null, string nome = null, bool somenteLeitura = false, bool oculta = false)
        {
            Secao = secao;
            Padrao = padrao;
            Nome = nome;
            SomenteLeitura = somenteLeitura;
            Oculta = oculta;
        }

        public string Secao { get; }
        public object Padrao { get; }
        public string Nome { get; }
        public bool SomenteLeitura { get; set; }
        public bool Oculta { get; set; }
        public bool Criptografado { get; set; }
    }

    /// <summary>
    /// Configuração lida de um arquivo XML (raiz / seção / chave) para as propriedades [CFChave] da subclasse
    /// </summary>
    public class ConfigControl
    {
        public string Arquivo { get; }
        public TipoConfig Tipo { get; }

        public ConfigControl(string arquivo, TipoConfig tipo)
        {
            Arquivo = arquivo;
            Tipo = tipo;
            XElement raiz = null;
            try
            {
                if (File.Exists(arquivo))
                    raiz = XDocument.Load(arquivo).Root;
            }
            catch (Exception ex)
            {
                Log.Add("Configuração " + arquivo + ": " + ex.Message, "ERRO");
            }

            foreach (PropertyInfo p in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var chave = p.GetCustomAttribute<CFChave>();
                if (chave == null || !p.CanWrite) continue;
                string texto = raiz?.Element(chave.Secao)?.Element(chave.Nome ?? p.Name)?.Value;
                if (texto == null || !Definir(p, chave, texto))
                    Definir(p, chave, null);
            }
        }

        /// <summary>
        /// Define a propriedade com o texto lido (ou o valor padrão da chave se o texto for null); false se não converter
        /// </summary>
        private bool Definir(PropertyInfo p, CFChave chave, string texto)
        {
            object valor = chave.Padrao;
            try
            {
                if (texto != null)
                {
                    if (chave.Criptografado && Tipo == TipoConfig.Segura)
                        texto = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(texto), null, DataProtectionScope.LocalMachine));
                    valor = Converter(texto, p.PropertyType);
                }
                else if (valor != null && !p.PropertyType.IsInstanceOfType(valor))
                    valor = Converter(Convert.ToString(valor, CultureInfo.InvariantCulture), p.PropertyType);
                if (valor != null)
                    p.SetValue(this, valor);
                return true;
            }
            catch (Exception ex)
            {
                Log.Add("Configuração " + chave.Secao + "/" + (chave.Nome ?? p.Name) + ": " + ex.Message, "ERRO");
                return false;
            }
        }

        private static object Converter(string texto, Type tipo)
        {
            if (tipo == typeof(string)) return texto;
            if (tipo.IsEnum) return Enum.Parse(tipo, texto, true);
            if (tipo == typeof(bool)) return bool.Parse(texto);
            return Convert.ChangeType(texto, tipo, CultureInfo.InvariantCulture);
        }
    }
}

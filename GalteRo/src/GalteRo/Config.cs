/*
 * Provides one shared settings object whose properties are tied to configuration keys by CFChave
 * attributes and handled by the ConfigControl base class, backed by an XML file under the common
 * application data folder. Instancia builds the object on its first call and returns the same
 * instance on every later call; the constructor is private, so this is the only way to get one.
 * The first CFChave argument groups the properties under names such as Compact, Base, RalneTor,
 * FTP and Proxy, and where a second argument is given it matches the property's type, for example
 * 10 for QtdManter and 8080 for ProxyPort.
 */
using Evvalix;
using System;
using System.IO;

namespace GalteRo
{
    public class Config : ConfigControl
    {
        static Config _instancia;
        /// <summary>
        /// The first call fixes the file path as CommonApplicationData\PriteTo\MiviTor\mivitor.xml
        /// and opens it with TipoConfig.Segura; later calls ignore any change to that folder.
        /// </summary>
        public static Config Instancia()
        {
            if (_instancia == null)
                _instancia = new Config(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "PriteTo",
                    "MiviTor",
                    "mivitor.xml"
                    ), TipoConfig.Segura);
            return _instancia;
        }
        Config(string arquivo, TipoConfig tipo = TipoConfig.Nenhum) : base(arquivo, tipo)
        { }
        [CFChave("Compact", 0, "qtd")]
        public int Quantidade { get; set; }
        [CFChave("Compact", 0, "pct")]
        public double PctCompactado { get; set; }

        [CFChave("Base")]
        public string BasePadrao { get; set; }

        [CFChave("Base")]
        public string DestinoPadrao { get; set; }

        [CFChave("Base", 10)]
        public int QtdManter { get; set; }

        [CFChave("RalneTor")]
        public string Cliente { get; set; }
        [CFChave("RalneTor", false)]
        public bool Desenvolvimento { get; set; }
        [CFChave("FTP")]
        public string FTPHost { get; set; }
        [CFChave("FTP")]
        public string FTPUserName { get; set; }
        /// <summary>
        /// FTPPassword and ProxyPassword are the only two properties marked Criptografado = true.
        /// </summary>
        [CFChave("FTP", null, null, false, false, Criptografado = true)]
        public string FTPPassword { get; set; }
        [CFChave("FTP")]
        public string FTPFolder { get; set; }
        [CFChave("Base")]
        public string UltimosDestinos { get; set; }

        [CFChave("Base")]
        public string UltimasPastasExtras { get; set; }
        [CFChave("Proxy", false)]
        public bool ProxyHabilitado { get; set; }
        [CFChave("Proxy", ProxyMethod.HTTP)]
        public ProxyMethod ProxyMetodo { get; set; }
        [CFChave("Proxy")]
        public string ProxyHost { get; set; }
        [CFChave("Chave")]
        public string Chave { get; set; }
        [CFChave("Proxy", 8080, null)]
        public int ProxyPort { get; set; }
        [CFChave("Proxy")]
        public string ProxyUser { get; set; }
        [CFChave("Proxy", Criptografado = true)]
        public string ProxyPassword { get; set; }
    }

}

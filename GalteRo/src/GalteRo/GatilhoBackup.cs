/*
 * Describes one backup trigger and normalizes its list settings on assignment. The list properties
 * pass values through the parse helpers, so stored text always uses one separator. Clone copies
 * the backing fields directly and skips that parsing. GetHashCode and ToString build strings from
 * the current field values.
 */
using System;
using System.Linq;
using System.IO;

using Evvalix.Miscelanea;

namespace GalteRo
{
    public class GatilhoBackup : ICloneable
    {
        /// <summary>
        /// Triggers are stored in the machine-wide application data folder rather than a per-user
        /// folder, so every account on the machine reads the same file.
        /// </summary>
        public static readonly string Arquivo = System.IO.Path.Combine( Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PriteTo", "MiviTor", "gatilhos.xml" );
        public static int LoadHash = 0;

        public bool Manual;
        public TipoBackup Tipo;
        public DateTime HoraInicio;
        public string PastaDestino;
        public int AgendaEnvioRalneTor = 7; //7 é Desligado
        public bool EnviarFTP;
        public bool EnviarRalneTor;

        public DateTime UltimaExecucao;
        public char Base;

        /// <summary>
        /// These defaults stay until a setter replaces them, and each setter stores the text as its
        /// parser returns it.
        /// </summary>
        private string _extNeg = "CDX TMP TBK LOCK BAK", _extPer = "DBF FPT PRG FRX FRT SCX SCT MEM CFG TXT BMP JPG",
                       _kill = "AUTOCOM TBYTE COTACAO", _extras;
        public int Tentativas;
        public DateTime UltimaTentativa;

        #region ICloneable Members

        public object Clone()
        {
            // The private list fields are copied as they are, so the copy keeps the
            // already-normalized text without running it through the setters again.
            return new GatilhoBackup()
            {
                Manual = this.Manual,
                Tipo = this.Tipo,
                HoraInicio = this.HoraInicio,
                PastaDestino = this.PastaDestino,
                EnviarRalneTor = this.EnviarRalneTor,
                EnviarFTP = this.EnviarFTP,
                UltimaExecucao = this.UltimaExecucao,
                Base = this.Base,
                _extNeg = this._extNeg,
                _extPer = this._extPer,
                _kill = this._kill,
                Tentativas = this.Tentativas,
                UltimaTentativa = this.UltimaTentativa,
                _extras = this._extras,
                AgendaEnvioRalneTor = this.AgendaEnvioRalneTor
            };
        }

        #endregion

        #region Funcoes Object
        public override int GetHashCode()
        {
            // Only the time of day of each DateTime goes into the string, so two triggers whose
            // dates differ but whose times match give the same hash.
            return (
                (Manual ? "1" : "0") + ((int)Tipo).ToString() +
                HoraInicio.ToShortTimeString() + Base +
                UltimaExecucao.ToShortTimeString() + Tentativas.ToString() +
                UltimaTentativa.ToShortTimeString()
                ).GetHashCode();
        }

        public override string ToString()
        {
            // For example, 08:30, base 'C', folder D:\Bkp and basic type give "08:30 Base [C] ->
            // [D:\Bkp] [Básico]".
            return HoraInicio.ToShortTimeString() + " Base [" + Base + "] -> [" + PastaDestino + "] " +
                   "[" + (Tipo == TipoBackup.Básico ? "Básico" : "Completo") + "]";
        }
        #endregion

        //Extensões
        public string ExtNegadas
        {
            get
            {
                return _extNeg;
            }
            set
            {
                _extNeg = ParseExtensoes(value);
            }
        }

        public string ExtPermitidas
        {
            get
            {
                return _extPer;
            }
            set
            {
                _extPer = ParseExtensoes(value);
            }
        }

        public string MatarProcessos
        {
            get
            {
                return _kill;
            }
            set
            {
                _kill = ParseExtensoes(value);
            }
        }

        public string OrigensExtras
        {
            get
            {
                return _extras;
            }
            set
            {
                _extras = ParseExtras(value);
            }
        }

        /// <summary>
        /// Empty or null input becomes "". Otherwise the text is split on space, pipe or comma and
        /// rejoined with spaces, so "DBF,PRG|TXT" becomes "DBF PRG TXT".
        /// </summary>
        private static string ParseExtensoes(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "";
            string[] ext = value.Split(new char[] { ' ', '|', ',' }, StringSplitOptions.RemoveEmptyEntries);
            return String.Join(" ", ext);
        }

        private static string ParseExtras(string value)
        {
            if (string.IsNullOrEmpty(value))
                value = "";
            // RemoveEmptyEntries drops doubled separators, so "C:\A;;C:\B" splits into two
            // entries.
            string[] arr = value.Split(new char[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries);

            char PATH_SEPARATOR = Path.PathSeparator; //USA ESTE, POIS ISSO SIGNIFICA UMA CONCATENAÇÃO DE PASTAS (E NÃO COMO UM ARQUIVO, POR ISSO O PATHSEPARATOR ESTÁ CORRETO!)

            // An entry that fails the folder-name check is blanked here rather than removed, and
            // the next loop skips it.
            for (int i = 0; i < arr.Length; i++)
                if (!Arquivos.NomePastaValida(arr[i]))
                    arr[i] = "";

            string s = "";
            for (int i = 0; i < arr.Length; i++)
                if (!string.IsNullOrEmpty(arr[i]))
                    s += arr[i] + PATH_SEPARATOR;
            // The loop leaves one trailing separator. With no valid folders, s stays empty and the
            // method returns "".
            if (s.Length > 0)
                s = s.Substring(0, s.Length - 1); //Remove o último separador

            return s;
        }
    }
}

/*
 * Keeps a drive letter and a branch folder under X:\AUTOCOM\BASES in static state shared by every
 * caller, and builds paths from them. The Base and Filial setters take a value only when the
 * matching folder exists; otherwise the state is left as it was. DefaultBase scans drives A to Z
 * and sets Base, directly or through a combo box choice, then picks a branch folder the same way.
 * PathBases and PathFilial return empty strings until IsOK finds the combined folder.
 */
using Evvalix.Forms;
using Evvalix.Helpers;
using System;
using System.Collections.Generic;
using System.IO;

namespace NFeXMLEdit
{
    /// <summary>
    /// Essa classe é uma proposta para facilitar o acesso ao arquivo de APODATAS
    /// </summary>
    public class Autocom
    {
        /// <summary>
        /// '0' means no drive is chosen yet, and Filial refuses short names while it holds this
        /// value.
        /// </summary>
        static char _base = '0';
        static string _filial = "";


        /// <summary>
        /// Retorna/Define a base usada para buscas de arquivo.
        /// Só será definido se existir a pasta AUTOCOM\BASES no drive informado
        /// </summary>
        public static char Base
        {
            get => _base;
            set
            {
                char drive = value.ToString().ToUpper()[0];
                if (!Directory.Exists(string.Format("{0}:\\AUTOCOM\\BASES", drive))) return;
                _base = drive;
            }
        }

        public static string Filial
        {
            get => _filial;
            set
            {
                if (Directory.Exists(value))
                {
                    // Substring(1) skips the drive letter, so "d:\Autocom\Bases\001" matches
                    // case-insensitively and sets both base 'D' and branch "001"; an existing
                    // folder elsewhere is ignored.
                    if (value.Substring(1).StartsWith(@":\AUTOCOM\BASES\", StringComparison.InvariantCultureIgnoreCase))
                    {
                        _base = value.ToUpper()[0];
                        _filial = Path.GetFileName(value).ToUpperInvariant();
                    }
                }
                else
                {
                    // A bare name such as "001" is resolved against the current base, so Base must
                    // be set first.
                    if (_base == '0' || string.IsNullOrEmpty(value)) return;
                    if (Directory.Exists(string.Format(@"{0}:\AUTOCOM\BASES\{1}", _base, value)))
                    {
                        _filial = value.ToUpper();
                    }
                }
            }
        }

        public static string PathBases { get => (IsOK()) ? string.Format(@"{0}:\AUTOCOM\BASES", _base) : ""; }

        public static string PathFilial { get => (IsOK()) ? string.Format(@"{0}:\AUTOCOM\BASES\{1}", _base, _filial) : ""; }

        public static bool DefaultBase()
        {
            // pasta base não definida
            var listaBases = new List<char>();
            for (char c = 'A'; c <= 'Z'; c++)
            {
                if (Directory.Exists(string.Format(@"{0}:\AUTOCOM\BASES", c))) listaBases.Add(c);
            }

            object drive;
            switch (listaBases.Count)
            {
                case 0:// nenhum drive encontrado
                    return false;
                case 1:
                    // Apenas 1 Drive encontrado
                    Base = listaBases[0];
                    // drive holds the char boxed as object, so the later Format call and the
                    // (char) cast work in both cases.
                    drive = listaBases[0];
                    break;
                default:
                    // 2 ou mais drives achados
                    object[] b = new object[listaBases.Count];
                    for (int i = 0; i < listaBases.Count; i++) b[i] = listaBases[i];
                    // Cancelling returns false, and Base keeps its earlier value.
                    if (ComboBoxDialog.Show(b, "Selecione a base", "Autocom", out drive, listaBases[0]) != System.Windows.Forms.DialogResult.OK) return false;
                    if (!Directory.Exists(string.Format(@"{0}:\AUTOCOM\BASES", drive))) return false;
                    Base = (char)drive;
                    break;
            }
            // The ??? wildcard matches folder names of at most three characters.
            string[] filiais = Directory.GetDirectories(string.Format(@"{0}:\AUTOCOM\BASES", drive), "???", SearchOption.TopDirectoryOnly);
            switch (filiais.Length)
            {
                case 0:
                    // filial não disponível
                    return false;
                case 1:
                    // Apenas 1 filial encontrada
                    Filial = filiais[0];
                    break;
                default:
                    // Mais de 1 filial encontrada
                    if (ComboBoxDialog.Show(filiais, "Selecione a filial", "Autocom", out object filial, filiais[0]) != System.Windows.Forms.DialogResult.OK) return false;
                    // The chosen full path is cut to its folder name, so the setter resolves it
                    // against the base set above.
                    Filial = Path.GetFileName(filial.ToString());
                    break;
            }
            return true;
        }

        public static bool IsOK()
        {
            // With no branch chosen, this checks the BASES folder itself, so PathBases can already
            // be non-empty.
            return Directory.Exists(string.Format(@"{0}:\AUTOCOM\BASES\{1}", _base, _filial));
        }
    }
}

/*
 * Wraps the Visual Basic input dialog in typed overloads. The string overload shows the dialog and
 * applies the case or e-mail rule. The int, double and DateTime overloads prefill the dialog with
 * the current value and reuse the string overload with no rule, then parse the text and check it.
 * Each overload returns true only when the user confirmed and the value passed. On false, the ref
 * argument is either untouched or holds what the typed text or the failed parse left in it.
 */
using System;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using Microsoft.VisualBasic;
using Evvalix.Extensões;
using System.Globalization;

namespace Evvalix.Forms
{
    public static class InputBox
    {
        public static bool Show(string texto, string titulo, ref string valor, InputBoxValidação validar = InputBoxValidação.Nada)
        {

            // Interaction.InputBox returns an empty string when the user cancels, so cancelling
            // and confirming empty text both give false with valor unchanged.
            string v = Interaction.InputBox(texto, titulo, valor);
            if (string.IsNullOrEmpty(v))
                return false;
            valor = v;
            switch (validar)
            {
                case InputBoxValidação.StringMaiusculas:
                    valor = valor.ToUpperInvariant();
                    break;
                case InputBoxValidação.StringMinusculas:
                    valor = valor.ToLowerInvariant();
                    break;
                case InputBoxValidação.StringEmail:
                    // The error is reported through Funcoes.Erro, but valor already holds the
                    // typed text when false is returned here.
                    if (!valor.IsValidEmail())
                    {
                        Funcoes.Erro("É necessário informar um e-mail válido!");
                        return false;
                    }
                    break;
                default:
                    break;
            }
            return true;
        }

        public static bool Show(string texto, string titulo, ref int valor, InputBoxValidação validar = InputBoxValidação.Nada)
        {

            // The current value is prefilled with the current culture's format. The nested call
            // uses no rule, so only the rule passed to this overload is checked.
            string v = valor.ToString();
            if (!Show(texto, titulo, ref v))
                return false;
            // When parsing fails, TryParse writes 0 into valor before false is returned.
            if (!int.TryParse(v, out valor))
                return false;
            switch (validar)
            {
                // Positivo needs at least 1 and ZeroOuPositivo also allows 0. The string and date
                // rules are ignored for numbers.
                case InputBoxValidação.Positivo:
                    if (valor <= 0)
                    {
                        Funcoes.Erro("É necessário informar um número positivo!");
                        return false;
                    }
                    break;
                case InputBoxValidação.ZeroOuPositivo:
                    if (valor < 0)
                    {
                        Funcoes.Erro("É necessário informar um número zero ou positivo!");
                        return false;
                    }
                    break;
                default:
                    break;
            }
            return true;
        }

        public static bool Show(string texto, string titulo, ref double valor, InputBoxValidação validar = InputBoxValidação.Nada)
        {

            string v = valor.ToString();
            if (!Show(texto, titulo, ref v))
                return false;
            // Parsed with the current culture, so under pt-BR the text "1,5" gives 1.5.
            if (!double.TryParse(v, out valor))
                return false;
            switch (validar)
            {
                case InputBoxValidação.Positivo:
                    if (valor <= 0)
                    {
                        Funcoes.Erro("É necessário informar um número positivo!");
                        return false;
                    }
                    break;
                case InputBoxValidação.ZeroOuPositivo:
                    if (valor < 0)
                    {
                        Funcoes.Erro("É necessário informar um número zero ou positivo!");
                        return false;
                    }
                    break;
                default:
                    break;
            }
            return true;
        }

        public static bool Show(string texto, string titulo, ref DateTime valor, InputBoxValidação validar = InputBoxValidação.SomenteData)
        {

            // Date-only rules prefill just the short date. Any other rule shows both date and
            // time.
            string v = (validar == InputBoxValidação.SomenteData || validar == InputBoxValidação.DataMaximaHoje || validar == InputBoxValidação.DataMinimaHoje) ?
                valor.ToShortDateString() : valor.ToString();
            if (!Show(texto, titulo, ref v))
                return false;
            // The number of characters left by SomenteNumeros picks the layout, read as
            // ddMMyyyyHHmmss. "2512" gets the current year, "251224" becomes "25122024", 8 digits
            // is a full date, 12 gets "00" seconds and 14 is complete. Any other length fails.
            v = v.SomenteNumeros();
            if (v.Length < 4)
                return false;
            switch (v.Length)
            {
                case 4:
                    v += DateTime.Today.Year;
                    break;
                case 6:
                    v = v.Substring(0, 4) + "20" + v.Substring(4, 2);
                    break;
                case 8:
                    break;
                case 12:
                    v += "00";
                    break;
                case 14:
                    break;
                default:
                    return false;
            }
            // A date with no time becomes midnight, so the single exact pattern below parses every
            // accepted length.
            if (v.Length == 8)
                v += "000000";
#pragma warning disable CA1308 // Normalizar strings para caixa baixa
            // Parsed with a fixed pt-BR culture as local time. An impossible date such as day 31
            // of month 02 fails, and TryParseExact then sets valor to DateTime.MinValue.
            if (!DateTime.TryParseExact(v, "ddMMyyyyHHmmss", new CultureInfo("pt-BR"), DateTimeStyles.AssumeLocal, out valor))
                return false;
#pragma warning restore CA1308 // Normalizar strings para caixa baixa
            // Only SomenteData drops the time. The today rules compare dates but keep any typed
            // time.
            if (validar == InputBoxValidação.SomenteData)
                valor = valor.Date;
            switch (validar)
            {
                case InputBoxValidação.DataMaximaHoje:
                    // Dates outside the range return false without a message, unlike the numeric
                    // rules.
                    if (valor.Date > DateTime.Today)
                        return false;
                    break;
                case InputBoxValidação.DataMinimaHoje:
                    if (valor.Date < DateTime.Today)
                        return false;
                    break;
                default:
                    break;
            }
            return true;
        }

    }    
}

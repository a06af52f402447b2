/*
 * Stores a weekly schedule as seven day booleans and converts it to and from a digit string where
 * 1 is Sunday and 7 is Saturday. Hoje maps today's date to the Semana value with the same digit,
 * and PodeHoje looks for that digit in the AsInt string, so the seven booleans are the state that
 * decides the answer. The int constructor reads the decimal digits of a number in the same way the
 * AsInt setter reads a string. The stored semana field is set by both constructors but read by no
 * other member here. Edit passes the result of Clone to the editor by ref and copies the seven
 * flags back only when the editor reports success.
 */
using System;

namespace GalteRo
{
    public class AgendaRalneTor
    {
        /// <summary>
        /// The values are consecutive day numbers, Sunday = 1 through Saturday = 7, which are the
        /// same digits AsInt writes and reads; Nenhum = 0 is the value Hoje falls back to.
        /// </summary>
        [Flags]
        public enum Semana : int
        {
            Nenhum = 0,
            Domingo = 1,
            Segunda = 2,
            Terca = 3,
            Quarta = 4,
            Quinta = 5,
            Sexta = 6,
            Sabado = 7,

        };
        public const Semana SemanaCompleta = Semana.Sabado;
        public const Semana FimDeSemana = Semana.Sabado;
        public const Semana DiasUteis = Semana.Sabado;
        Semana semana;
        /// <summary>
        /// Maps the local date's DayOfWeek to the Semana member with the same position. For
        /// example, Wednesday gives Quarta = 4. Nenhum is returned only if DayOfWeek holds a value
        /// outside the seven named cases.
        /// </summary>
        public static Semana Hoje()
        {
            switch (DateTime.Today.DayOfWeek)
            {
                case DayOfWeek.Sunday: return Semana.Domingo;
                case DayOfWeek.Monday: return Semana.Segunda;
                case DayOfWeek.Tuesday: return Semana.Terca;
                case DayOfWeek.Wednesday: return Semana.Quarta;
                case DayOfWeek.Thursday: return Semana.Quinta;
                case DayOfWeek.Friday: return Semana.Sexta;
                case DayOfWeek.Saturday: return Semana.Sabado;
            }
            return Semana.Nenhum;
        }
        /// <summary>
        /// This is a substring test on digit strings. For example, on a Wednesday s is "4"; with
        /// Segunda and Quarta set, AsInt is "24", which contains "4", so the result is true. AsInt
        /// is read twice here, and each read writes its list of day names to TLog.
        /// </summary>
        public bool PodeHoje()
        {
            string s = ((int)Hoje()).ToString();
            string agenda = AsInt;
            bool contem = AsInt.Contains(s);
            TLog.Add(string.Format("this.AsInt resultado: {0} - this.AsInt({1}).Contains({2})", contem, agenda, s), "AgendaRalneTor");

            return contem;
        }

        public bool Domingo { get; set; }
        public bool Segunda { get; set; }
        public bool Terca { get; set; }
        public bool Quarta { get; set; }
        public bool Quinta { get; set; }
        public bool Sexta { get; set; }
        public bool Sabado { get; set; }
        /// <summary>
        /// The getter appends digits in fixed Sunday-to-Saturday order, so Domingo plus Sexta gives
        /// "16" and no days gives "". The setter ignores an empty string and leaves the current
        /// days unchanged. Any other string first clears all seven days, so it replaces the
        /// schedule instead of merging into it. A null value throws on value.Length.
        /// </summary>
        public string AsInt
        {
            get
            {
                string r = "";
                string bits = "";

                // The day-name text in r is only written to the log; the return value comes from
                // bits alone.
                if (Domingo)
                {
                    bits += "1";
                    r = " domingo";
                }
                if (Segunda) { r += "\nsegunda"; bits += "2"; }
                if (Terca) { bits += "3"; r += "\nterça"; }
                if (Quarta) { bits += "4"; r += "\nquarta"; }
                if (Quinta) { bits += "5"; r += "\nquinta"; }
                if (Sexta) { bits += "6"; r += "\nsexta"; }
                if (Sabado) { bits += "7"; r += "\nsabado"; }
                TLog.Add(r, "AgendaRalneTor");
                return bits;
            }
            set
            {
                string r = "";
                if (value.Length <= 0)
                {
                    TLog.Add("Sem agenda value:" + value, "AgendaRalneTor");
                    return;
                }

                Domingo = Segunda = Terca = Quarta = Quinta = Sexta = Sabado = false; // a nova agenda substitui a anterior
                // Characters other than '1' to '7' are skipped, and a repeated digit sets the same
                // day again. For example, "7a17" sets only Sabado and Domingo.
                foreach (var item in value)
                {
                    if ('1'.Equals(item))
                    {
                        Domingo = true;
                        r += "agenda 1";
                    }
                    if ('2'.Equals(item))
                    {
                        Segunda = true;
                        r += "agenda 2";
                    }
                    if ('3'.Equals(item))
                    {
                        Terca = true;
                        r += "agenda 3";
                    }
                    if ('4'.Equals(item))
                    {
                        Quarta = true;
                        r += "agenda 4";
                    }
                    if ('5'.Equals(item))
                    {
                        Quinta = true;
                        r += "agenda 5";
                    }
                    if ('6'.Equals(item))
                    {
                        Sexta = true;
                        r += "agenda 6";
                    }
                    if ('7'.Equals(item))
                    {
                        Sabado = true;
                        r += "agenda 7";
                    }
                }
                TLog.Add(r, "AgendaRalneTor");
            }
        }
        /// <summary>
        /// With no day set this returns "Nenhum". Otherwise it returns the abbreviations in
        /// Sunday-first order, each followed by a space, so Segunda plus Sexta gives "Seg Sex "
        /// with a trailing space.
        /// </summary>
        public override string ToString()
        {
            if (!(Domingo || Segunda || Terca || Quarta || Quinta || Sexta || Sabado))
                return "Nenhum";
            return (Domingo ? "Dom " : "") +
                (Segunda ? "Seg " : "") +
                (Terca ? "Ter " : "") +
                (Quarta ? "Qua " : "") +
                (Quinta ? "Qui " : "") +
                (Sexta ? "Sex " : "") +
            (Sabado ? "Sab " : "");
        }
        public bool Edit()
        {
            // The object returned by Clone is what the editor receives by ref, and its seven flags
            // are read back below.
            AgendaRalneTor a = Clone();
            // If the editor returns false, the flags of this instance are not reassigned.
            if (!EditAgendaRalneTor.Editar(ref a))
                return false;
            Domingo = a.Domingo;
            Segunda = a.Segunda;
            Terca = a.Terca;
            Quarta = a.Quarta;
            Quinta = a.Quinta;
            Sexta = a.Sexta;
            Sabado = a.Sabado;
            return true;
        }
        public AgendaRalneTor Clone()
        {
            return this;
        }
        /// <summary>
        /// Copies only the seven day flags; the semana field is left as it was. A null argument
        /// throws on the first read.
        /// </summary>
        public void Copy(AgendaRalneTor a)
        {
            Domingo = a.Domingo;
            Segunda = a.Segunda;
            Terca = a.Terca;
            Quarta = a.Quarta;
            Quinta = a.Quinta;
            Sexta = a.Sexta;
            Sabado = a.Sabado;

        }
        /// <summary>
        /// Only semana is set here. All seven day flags start false, so AsInt is "" and PodeHoje
        /// returns false until days are assigned.
        /// </summary>
        public AgendaRalneTor(Semana s = Semana.Sabado)
        {
            semana = s;
        }
        /// <summary>
        /// Reads the decimal digits of s. For example, 135 sets Domingo, Terca and Quinta, while
        /// digits 0, 8 and 9 and a leading '-' set nothing.
        /// </summary>
        public AgendaRalneTor(int s)
        {
            string t = s.ToString();
            if (t.Length > 0)
            {
                foreach (char item in t)
                {
                    if ('1'.Equals(item))
                        Domingo = true;
                    if ('2'.Equals(item))
                        Segunda = true;
                    if ('3'.Equals(item))
                        Terca = true;
                    if ('4'.Equals(item))
                        Quarta = true;
                    if ('5'.Equals(item))
                        Quinta = true;
                    if ('6'.Equals(item))
                        Sexta = true;
                    if ('7'.Equals(item))
                        Sabado = true;
                }
            }
            // The whole number is cast to Semana, so 135 is stored as a Semana value that matches
            // no named member.
            semana = (Semana)s;
        }
    }
}

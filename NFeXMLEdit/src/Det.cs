/*
 * Wraps one NF-e det element and exposes its product fields and the first child of its ICMS, PIS
 * and COFINS groups as properties. The constructor parses those values with the invariant culture;
 * a missing element or unparsable text gives 0. The editable properties write each new value
 * straight back into the same XElement through setElm. UpdateElement writes every value, including
 * the ones that can only be set privately. Only elements that already exist are updated; none are
 * created.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Evvalix.Extensões;

namespace NFeXMLEdit
{
    class Det
    {
        /// <summary>
        /// Starts true so that setElm ignores the property setters run inside the constructor. It
        /// becomes false only at the end of the constructor, so a Det built from null keeps it true
        /// and never writes.
        /// </summary>
        private readonly bool Inicializando = true;
        public Det(XElement elm)
        {
            if (elm == null) return;
            det = elm;
            // prod can be null when the det has no prod; GetElm and ParseElm accept a null parent
            // and give "" and 0.
            prod = elm.Element(xn + "prod");
            // The nItem attribute must be present; a non-numeric value leaves nItem at 0.
            if (int.TryParse(elm.Attribute("nItem").Value, out int i))
                nItem = i;
            cProd = GetElm(prod, "cProd");
            xProd = GetElm(prod, "xProd");
            CFOP = GetElm(prod, "CFOP");
            NCM = GetElm(prod, "NCM");

            qCom = ParseElm(prod, "qCom");
            vUnCom = ParseElm(prod, "vUnCom");
            vProd = ParseElm(prod, "vProd");
            qTrib = ParseElm(prod, "qTrib");
            vUnTrib = ParseElm(prod, "vUnTrib");
            vOutro = ParseElm(prod, "vOutro");
            vDesc = ParseElm(prod, "vDesc");

            decimal valor;
            // The imposto element must be present, since its Element calls below are made without
            // a null check.
            var imposto = elm.Element(xn + "imposto");
            var el = imposto.Element(xn + "ICMS");
            // In the NF-e layout, ICMS wraps a single child whose name depends on the tax
            // situation (ICMS00, ICMS20 and so on), so the first child is used whatever its name.
            // No child gives zeros.
            el = el?.Elements().FirstOrDefault();
            vBC = ParseElm(el, "vBC");
            pICMS = ParseElm(el, "pICMS");
            vICMS = ParseElm(el, "vICMS");
            vBCST = ParseElm(el, "vBCST");
            pICMSST = ParseElm(el, "pICMSST");
            vICMSST = ParseElm(el, "vICMSST");


            el = imposto.Element(xn + "PIS");
            el = el?.Elements().FirstOrDefault();
            vBC_PIS = ParseElm(el, "vBC");
            pPIS = ParseElm(el, "pPIS");
            vPIS = ParseElm(el, "vPIS");

            var el2 = imposto.Element(xn + "COFINS");
            if (el2 != null)
            {
                el2 = el2.Elements().FirstOrDefault();
                if (el2 != null)
                {
                    // This has the same effect as ParseElm: a value that does not parse leaves the
                    // property at 0.
                    if (decimal.TryParse(GetElm(el2, "vBC"), NumberStyles.Number, CultureInfo.InvariantCulture, out valor))
                        vBC_COFINS = valor;
                    if (decimal.TryParse(GetElm(el2, "pCOFINS"), NumberStyles.Number, CultureInfo.InvariantCulture, out valor))
                        pCOFINS = valor;
                    if (decimal.TryParse(GetElm(el2, "vCOFINS"), NumberStyles.Number, CultureInfo.InvariantCulture, out valor))
                        vCOFINS = valor;
                }
            }
            // From here on, assigning a property with a public setter rewrites the XML.
            Inicializando = false;
        }

        /// <summary>
        /// Maps a property name to its XML element. For example, "vBC_COFINS" ends with COFINS, so
        /// the COFINS child is used and the text before '_' gives "vBC". "vBCST" matches no suffix
        /// and has no ICMS but starts with vBC, so it goes to the ICMS child. "vProd" matches no
        /// group and goes to prod. The COFINS and PIS suffixes must be checked before the vBC
        /// prefix, or "vBC_PIS" would land in ICMS.
        /// </summary>
        public void setElm(string nome, decimal valor)
        {
            if (Inicializando || (prod == null)) return;
            string grupo = nome.EndsWith("COFINS") ? "COFINS" : nome.EndsWith("PIS") ? "PIS" : (nome.Contains("ICMS") || nome.StartsWith("vBC")) ? "ICMS" : null;
            var pai = (grupo == null) ? prod : det.Element(xn + "imposto")?.Element(xn + grupo)?.Elements().FirstOrDefault();
            // An element that is absent from the XML is skipped silently.
            var el = pai?.Element(xn + nome.Split('_')[0]);
            if (el != null)
                el.SetValue(valor.ToInvariantString());
        }


        /// <summary>
        /// Pushes every current value into the XML. This is the only place qCom, qTrib, vUnCom,
        /// vUnTrib, vOutro and pPIS are written, because their private setters do not call setElm.
        /// </summary>
        public void UpdateElement()
        {
            if (det == null) return;
            if (det.Element(xn + "prod") == null) return;
            setElm("pCOFINS", pCOFINS);
            setElm("pICMS", pICMS);
            setElm("pICMSST", pICMSST);
            setElm("pPIS", pPIS);
            setElm("qCom", qCom);
            setElm("qTrib", qTrib);
            setElm("vBC", vBC);
            setElm("vBC_COFINS", vBC_COFINS);
            setElm("vBC_PIS", vBC_PIS);
            setElm("vBCST", vBCST);
            setElm("vCOFINS", vCOFINS);
            setElm("vDesc", vDesc);
            setElm("vICMS", vICMS);
            setElm("vICMSST", vICMSST);
            setElm("vOutro", vOutro);
            setElm("vPIS", vPIS);
            setElm("vProd", vProd);
            setElm("vUnCom", vUnCom);
            setElm("vUnTrib", vUnTrib);
        }

        XElement det = null;
        XElement prod = null;
        /// <summary>
        /// NF-e documents use this default namespace, so every element lookup is prefixed with it.
        /// </summary>
        static XNamespace xn = "http://www.portalfiscal.inf.br/nfe";
        public int nItem { get; private set; }
        public string cProd { get; private set; }
        public string xProd { get; private set; }
        public string CFOP { get; private set; }
        public string NCM { get; private set; }
        public decimal qCom { get; private set; }
        public decimal vUnCom { get; private set; }
        private decimal _vProd;
        /// <summary>
        /// Assigning the property updates the backing field and then the XML element at once.
        /// </summary>
        public decimal vProd { get { return _vProd; } set { _vProd = value; setElm("vProd", value); } }
        public decimal qTrib { get; private set; }
        public decimal vUnTrib { get; private set; }
        public decimal vOutro { get; private set; }
        private decimal _vDesc;
        public decimal vDesc { get { return _vDesc; } set { _vDesc = value; setElm("vDesc", value); } }

        private decimal _vBC;
        public decimal vBC { get { return _vBC; } set { _vBC = value; setElm("vBC", value); } }

        private decimal _pICMS;
        public decimal pICMS { get { return _pICMS; } set { _pICMS = value; setElm("pICMS", value); } }

        private decimal _vICMS;
        public decimal vICMS { get { return _vICMS; } set { _vICMS = value; setElm("vICMS", value); } }

        private decimal _vBCST;
        public decimal vBCST { get { return _vBCST; } set { _vBCST = value; setElm("vBCST", value); } }

        private decimal _pICMSST;
        public decimal pICMSST { get { return _pICMSST; } set { _pICMSST = value; setElm("pICMSST", value); } }

        private decimal _vICMSST;
        public decimal vICMSST { get { return _vICMSST; } set { _vICMSST = value; setElm("vICMSST", value); } }

        private decimal _vBC_PIS;
        public decimal vBC_PIS { get { return _vBC_PIS; } set { _vBC_PIS = value; setElm("vBC_PIS", value); } }
        public decimal pPIS { get; private set; }
        private decimal _vPis;
        public decimal vPIS { get { return _vPis; } set { _vPis = value; setElm("vPIS", value); } }

        private decimal _vBC_COFINS;
        public decimal vBC_COFINS { get { return _vBC_COFINS; } set { _vBC_COFINS = value; setElm("vBC_COFINS", value); } }
        private decimal _pCOFINS;
        public decimal pCOFINS { get { return _pCOFINS; } set { _pCOFINS = value; setElm("pCOFINS", value); } }

        private decimal _vCOFINS;
        public decimal vCOFINS { get { return _vCOFINS; } set { _vCOFINS = value; setElm("vCOFINS", value); } }


        /// <summary>
        /// A null parent or a missing child gives "", which ParseElm turns into 0.
        /// </summary>
        private string GetElm(XElement elm, string nome)
        {
            var el = elm?.Element(xn + nome);
            if (el == null) return "";
            return el.Value;
        }

        /// <summary>
        /// Parses with the invariant culture, so "10.50" gives 10.50 whatever the machine locale
        /// is; empty or invalid text returns 0.
        /// </summary>
        private decimal ParseElm(XElement element, string subElement)
        {
            decimal valor = 0;
            decimal.TryParse(GetElm(element, subElement), NumberStyles.Number, CultureInfo.InvariantCulture, out valor);
            return valor;
        }


    }
}

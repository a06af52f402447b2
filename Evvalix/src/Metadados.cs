using System;

namespace Evvalix
{
    /// <summary>
    /// Tipos das colunas (o nome é o tipo SQL da coluna)
    /// </summary>
    public enum MDTipo { Float, IntPK, Int, Text, Bool, DateTime, Date, Time }

    /// <summary>
    /// Forma de consulta do campo em GetToListConsulta
    /// </summary>
    public enum MDCampoConsulta { Nao, Igual, Contem }

    public enum MDIndexCollate { Binary, NoCase, RTrim }

    public enum MDIndexOrder { ASC, DESC }

    /// <summary>
    /// Classe base das entidades persistidas por GSController
    /// </summary>
    public class GSElemento
    {
        public GSElemento()
        {
        }

        [MDField(MDTipo.IntPK)]
        public long Id { get; set; }

        [MDField(MDTipo.DateTime)]
        public DateTime DatUpd { get; set; }

        [MDField(MDTipo.Int)]
        public int IdUsuCri { get; set; }

        [MDField(MDTipo.Int)]
        public int IdUsuLogado { get; set; }

        /// <summary>
        /// CRC dos campos do registro (HashCRC)
        /// </summary>
        [MDField(MDTipo.Int)]
        public int HashNo { get; set; }

        /// <summary>
        /// Texto do campo marcado como DescricaoConsulta
        /// </summary>
        public string DescricaoConsulta { get; set; }

        /// <summary>
        /// Resultado da verificação do hash quando lido com IncluiHash
        /// </summary>
        public bool HashOK { get; set; }
    }

    /// <summary>
    /// Tabela da entidade
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class MDElemento : Attribute
    {
        public MDElemento(string tabela)
        {
            Tabela = tabela;
        }

        public string Tabela { get; set; }
        public string ManualTrigger { get; set; }
    }

    /// <summary>
    /// Coluna da tabela da entidade
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class MDField : Attribute
    {
        public MDField(MDTipo tipo)
        {
            Tipo = tipo;
        }

        public MDTipo Tipo { get; }
        public bool NaoAtualiza { get; set; }
        /// <summary>
        /// Valor default (texto SQL)
        /// </summary>
        public string Default { get; set; }
        public string FKTable { get; set; }
        public string FKField { get; set; }
        public bool CodigoERP { get; set; }
        public bool DescricaoConsulta { get; set; }
        public MDCampoConsulta TipoConsulta { get; set; } = MDCampoConsulta.Nao;
        public bool NoCase { get; set; }
    }

    /// <summary>
    /// Índice sobre a expressão informada
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class MDIndex : Attribute
    {
        public MDIndex(string expressao)
        {
            Expressao = expressao;
        }

        public MDIndexCollate Collate { get; set; } = MDIndexCollate.Binary;
        public string Expressao { get; set; }
        public MDIndexOrder Ordem { get; set; } = MDIndexOrder.ASC;
        public bool Unique { get; set; }
    }

    /// <summary>
    /// Metadados de uma coluna
    /// </summary>
    public struct MDCampo
    {
        public int Indice;
        public string Nome;
        public MDTipo Tipo;
        public bool NaoAtualiza;
        public string Default;
        public string FKTable;
        public string FKField;
        public bool CodigoERP;
        public bool DescricaoConsulta;
        public MDCampoConsulta TipoConsulta;
        public bool NoCase;
    }

    /// <summary>
    /// Metadados de um índice
    /// </summary>
    public class MDIndice
    {
        public string Nome;
        public string Tabela;
        public MDIndexCollate Collate;
        public string Expressao;
        public MDIndexOrder Ordem;
        public bool Unique;

        public string DDL() => "CREATE " + (Unique ? "UNIQUE " : "") + "INDEX IF NOT EXISTS " + Nome + " ON " + Tabela +
            " (" + Expressao + " COLLATE " + Collate.ToString().ToUpperInvariant() + " " + Ordem.ToString() + ")";
    }

    /// <summary>
    /// Linha de PRAGMA table_info
    /// </summary>
    public struct DBField
    {
        public int cid;
        public string name;
        public string type;
        public bool notnull;
        public string dflt_value;
        public bool pk;
    }
}

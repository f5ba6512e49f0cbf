/*
 * Gives the XML shape of a São Luís request that sends a lot of RPS. It has a header with the
 * sender, the period, the count and the totals of the lot, and a Lote holding one RPS element per
 * receipt. Each RPS carries provider and taker data, service, tax values and an Itens list. The
 * enums limit each coded field to their member names, which XmlSerializer writes as text;
 * tpSeriePrestacao is the exception and is written as 99.
 */
using System;
using System.Xml.Serialization;

// Pedido de envio de lote de RPS da prefeitura de São Luís (ReqEnvioLoteRPS)
namespace nfse_saoluis_envio
{
    [XmlRoot(Namespace = "http://localhost:8080/WsNFe2/lote")]
    [XmlType(Namespace = "")]
    public class ReqEnvioLoteRPS
    {
        public ReqEnvioLoteRPSCabecalho Cabecalho;
        public tpLote Lote;
    }

    public class ReqEnvioLoteRPSCabecalho
    {
        public uint CodCidade;
        public string CPFCNPJRemetente;
        public string RazaoSocialRemetente;
        public bool transacao;
        /// <summary>
        /// DataType date writes only the day, as yyyy-MM-dd, so the time of dtInicio and dtFim is
        /// dropped; DataEmissaoRPS below has no such attribute and keeps both date and time.
        /// </summary>
        [XmlElement(DataType = "date")]
        public DateTime dtInicio;
        [XmlElement(DataType = "date")]
        public DateTime dtFim;
        public long QtdRPS;
        public decimal ValorTotalServicos;
        public decimal ValorTotalDeducoes;
        public long Versao;
        public tpMetodoEnvio MetodoEnvio;
        public string TokenEnvio;
    }

    public class tpLote
    {
        [XmlAttribute]
        public string Id;
        [XmlElement("RPS")]
        public tpRPS[] RPS;
    }

    public class tpRPS
    {
        [XmlAttribute]
        public string Id;
        /// <summary>
        /// XmlSerializer writes a byte array as base64 text, and a null Assinatura is left out of
        /// the XML.
        /// </summary>
        public byte[] Assinatura;
        public long InscricaoMunicipalPrestador;
        public string RazaoSocialPrestador;
        public tpTipoRPS TipoRPS;
        public tpSerieRPS SerieRPS;
        public long NumeroRPS;
        public DateTime DataEmissaoRPS;
        public tpSituacaoRPS SituacaoRPS;
        public tpSeriePrestacao SeriePrestacao;
        public string InscricaoMunicipalTomador;
        public string CPFCNPJTomador;
        public string RazaoSocialTomador;
        public string TipoLogradouroTomador;
        public string LogradouroTomador;
        public string NumeroEnderecoTomador;
        public string ComplementoEnderecoTomador;
        public string TipoBairroTomador;
        public string BairroTomador;
        public uint CidadeTomador;
        public string CidadeTomadorDescricao;
        public string CEPTomador;
        public string EmailTomador;
        [XmlIgnore]
        public int CodigoAtividade;
        public string CodigoServico;
        /// <summary>
        /// Under XmlSerializer's Specified convention, CodigoServico is written only while this
        /// flag is true; the flag itself never appears in the XML.
        /// </summary>
        [XmlIgnore]
        public bool CodigoServicoSpecified;
        public decimal AliquotaAtividade;
        public tpTipoRecolhimento TipoRecolhimento;
        public uint MunicipioPrestacao;
        public string MunicipioPrestacaoDescricao;
        public tpOperacao Operacao;
        public tpTributacao Tributacao;
        public decimal ValorPIS;
        public decimal ValorCOFINS;
        public decimal ValorINSS;
        public decimal ValorIR;
        public decimal ValorCSLL;
        public decimal AliquotaPIS;
        public decimal AliquotaCOFINS;
        public decimal AliquotaINSS;
        public decimal AliquotaIR;
        public decimal AliquotaCSLL;
        public string DescricaoRPS;
        public string DDDPrestador;
        public string TelefonePrestador;
        public string DDDTomador;
        public string TelefoneTomador;
        /// <summary>
        /// Itens becomes one Itens element that wraps one Item element per entry.
        /// </summary>
        [XmlArrayItem("Item")]
        public tpItens[] Itens;
    }

    public class tpItens
    {
        public string DiscriminacaoServico;
        public decimal Quantidade;
        public decimal ValorUnitario;
        public decimal ValorTotal;
        public tpItemTributavel Tributavel;
        [XmlIgnore]
        public bool TributavelSpecified;
    }

    public enum tpMetodoEnvio { WS }

    public enum tpTipoRPS { RPS }

    public enum tpSerieRPS { NF }

    public enum tpSituacaoRPS { N }

    /// <summary>
    /// This enum is separate from the tpSeriePrestacao of the query classes, because each one lives
    /// in its own namespace.
    /// </summary>
    public enum tpSeriePrestacao
    {
        [XmlEnum("99")]
        Item99
    }

    public enum tpTipoRecolhimento { A, R }

    public enum tpOperacao { A, C }

    public enum tpTributacao { C, E, F, K, T }

    public enum tpItemTributavel { S }
}

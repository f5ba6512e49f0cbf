/*
 * Gives the XML shape of a São Luís query for the notes issued from given RPS: a header, then a
 * lot of RPSConsulta entries, each keyed by the provider's registration, the RPS number and the
 * series.
 */
using System.Xml.Serialization;

// Pedido de consulta de NFS-e por RPS da prefeitura de São Luís (ReqConsultaNFSeRPS)
namespace nfse_saoluis_consultanfseerps
{
    [XmlRoot(Namespace = "http://localhost:8080/WsNFe2/lote")]
    [XmlType(Namespace = "")]
    public class ReqConsultaNFSeRPS
    {
        public ReqConsultaNFSeRPSCabecalho Cabecalho;
        public tpLoteConsultaNFSe Lote;
    }

    public class ReqConsultaNFSeRPSCabecalho
    {
        public uint CodCidade;
        public string CPFCNPJRemetente;
        public bool transacao;
        public long Versao;
        public string TokenEnvio;
    }

    public class tpLoteConsultaNFSe
    {
        [XmlElement("RPSConsulta")]
        public tpRPSConsultaNFSe[] RPSConsulta;
    }

    public class tpRPSConsultaNFSe
    {
        public long InscricaoMunicipalPrestador;
        public long NumeroRPS;
        public tpSeriePrestacao SeriePrestacao;
    }

    /// <summary>
    /// The only value, Item99, is written as the text 99 through XmlEnum, and any other text makes
    /// deserialization throw.
    /// </summary>
    public enum tpSeriePrestacao
    {
        [XmlEnum("99")]
        Item99
    }
}

using System.Xml.Serialization;

// Pedido de consulta de lote da prefeitura de São Luís (ReqConsultaLote)
namespace nfse_saoluis_consultalote
{
    [XmlRoot(Namespace = "http://localhost:8080/WsNFe2/lote")]
    [XmlType(Namespace = "")]
    public class ReqConsultaLote
    {
        public ReqConsultaLoteCabecalho Cabecalho;
    }

    public class ReqConsultaLoteCabecalho
    {
        public uint CodCidade;
        public string CPFCNPJRemetente;
        public long Versao;
        public long NumeroLote;
        public string TokenEnvio;
    }
}

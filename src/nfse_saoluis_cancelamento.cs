/*
 * Gives the XML shape of a São Luís cancel request, read and written through XmlSerializer: a
 * header, then a lot of notes, each named by the provider's registration, its note number and its
 * verification code.
 */
using System.Xml.Serialization;

// Pedido de cancelamento de NFS-e da prefeitura de São Luís (ReqCancelamentoNFSe)
namespace nfse_saoluis_cancelamento
{
    [XmlRoot(Namespace = "http://localhost:8080/WsNFe2/lote")]
    [XmlType(Namespace = "")]
    public class ReqCancelamentoNFSe
    {
        public ReqCancelamentoNFSeCabecalho Cabecalho;
        public tpLoteCancelamentoNFSe Lote;
    }

    public class ReqCancelamentoNFSeCabecalho
    {
        public uint CodCidade;
        public string CPFCNPJRemetente;
        public bool transacao;
        public long Versao;
    }

    public class tpLoteCancelamentoNFSe
    {
        [XmlAttribute]
        public string Id;
        /// <summary>
        /// Each note is written as a repeated Nota element directly inside Lote, with no wrapping
        /// array element.
        /// </summary>
        [XmlElement("Nota")]
        public tpNotaCancelamentoNFSe[] Nota;
    }

    public class tpNotaCancelamentoNFSe
    {
        [XmlAttribute]
        public string Id;
        public long InscricaoMunicipalPrestador;
        public long NumeroNota;
        public string CodigoVerificacao;
        public string MotivoCancelamento;
    }
}

/*
 * Calls the LoteRps SOAP service with RPC-style messages. Each method sends one string parameter,
 * mensagemXml, that holds the request XML, to the operation of the same name. It returns the
 * string found in the response element named by its SoapElement attribute.
 */
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

// Cliente SOAP 1.1 (estilo RPC) do servico LoteRps da prefeitura de São Luís
namespace proxy_nfse
{
    [WebServiceBinding(Name = "LoteRpsSoapBinding", Namespace = "http://localhost:8080/WsNFe2/LoteRps")]
    public class LoteRpsService : SoapHttpClientProtocol
    {
        private const string NAMESPACE = "http://localhost:8080/WsNFe2/LoteRps";

        /// <summary>
        /// The empty action sends an empty SOAPAction header, and the request and response elements
        /// both use the service namespace.
        /// </summary>
        [SoapRpcMethod("", RequestNamespace = NAMESPACE, ResponseNamespace = NAMESPACE)]
        [return: SoapElement("enviarReturn")]
        public string enviar(string mensagemXml)
        {
            // Invoke posts to the inherited Url property and returns the output values as an
            // array; element 0 is the return value, cast to string.
            return (string)Invoke("enviar", new object[] { mensagemXml })[0];
        }

        [SoapRpcMethod("", RequestNamespace = NAMESPACE, ResponseNamespace = NAMESPACE)]
        [return: SoapElement("consultarLoteReturn")]
        public string consultarLote(string mensagemXml)
        {
            return (string)Invoke("consultarLote", new object[] { mensagemXml })[0];
        }

        [SoapRpcMethod("", RequestNamespace = NAMESPACE, ResponseNamespace = NAMESPACE)]
        [return: SoapElement("consultarNFSeRpsReturn")]
        public string consultarNFSeRps(string mensagemXml)
        {
            return (string)Invoke("consultarNFSeRps", new object[] { mensagemXml })[0];
        }

        [SoapRpcMethod("", RequestNamespace = NAMESPACE, ResponseNamespace = NAMESPACE)]
        [return: SoapElement("cancelarReturn")]
        public string cancelar(string mensagemXml)
        {
            return (string)Invoke("cancelar", new object[] { mensagemXml })[0];
        }
    }
}

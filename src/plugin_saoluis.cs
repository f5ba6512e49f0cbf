/*
 * Converts the integrator's ABRASF-style request objects into the São Luís lot web service's own
 * request XML, sends them through the proxy_nfse.LoteRpsService SOAP proxy, and turns each reply
 * back into an ABRASF-shaped XML string handed to the caller through the ref parameter resposta.
 * Each send path runs the same pipeline: load the municipality table, build the request with a
 * Converte*Envio method, serialize it with XmlSerializer, rewrite namespace declarations by plain
 * string replacement, optionally sign it, call the service, then convert the reply. The static
 * gsNumeroNota is cleared at the start of each query or cancellation, filled by the reply
 * converters, and read afterwards to decide whether the raw reply is archived through
 * GravaXmlPrefeitura. Files the lot query writes under the "lotes" directory are the ones the
 * NFS-e query and the cancellation read back, so those two operations depend on an earlier lot
 * query for the same note.
 */
using System;
using System.IO;
using System.Xml;
using System.Net;
using System.Text;
using System.Xml.Serialization;
using System.Collections;
using System.Collections.Generic;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Net.Mail;

using nfsecomum;
using nfsetipos;

namespace plugins
{
    /// <summary>
    /// Implements the IPluginSolucao entry points; the Beltaro* methods never return a value and
    /// instead hand an XML string back through resposta, while errors in the send paths without a
    /// try block propagate to the caller as exceptions.
    /// </summary>
    public class plugin_saoluis : IPluginSolucao
    {
        /// <summary>
        /// Returned by Versao as the plugin version, while VERSAO is only written into the log
        /// lines at the start of each entry point.
        /// </summary>
        private const string VERSAONOVA = "8";
        private const string VERSAO = "v8 26/11/2021";
        private const string NAMESPACE = "http://localhost:8080/WsNFe2/lote";    
        private const string CABECALHO = "<cabecalho xmlns=\"http://www.abrasf.org.br/nfse.xsd\" versao=\"1.00\"><versaoDados>1.00</versaoDados></cabecalho>";
        /// <summary>
        /// Relative path, so it resolves against the process's current directory; the query and
        /// cancellation paths create it on demand before files are written to it or read from it.
        /// </summary>
        private const string DIR_RETORNO = "lotes";

        /// <summary>
        /// Static and therefore shared by every instance; it is set as a side effect of
        /// MontaCompNfse, BeltaroConsultarNfse and the cancellation converters, and a non-empty
        /// value after conversion is the signal to archive gsXmlPrefeitura.
        /// </summary>
        private static String gsNumeroNota = ""; // Numero da Nota pulando os zeros a esquerda 
        /// <summary>
        /// Holds the raw service reply of the last call (or, in BeltaroConsultarNfse, the composed
        /// response) so it can be archived after conversion.
        /// </summary>
        private String gsXmlPrefeitura = "";  // Xml da Prefeitura

        /// <summary>
        /// Fills both ref parameters unconditionally; the caller picks which one to pass back as
        /// url to the Beltaro* methods.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            producao = "http://sistemas.semfaz.saoluis.ma.gov.br/WsNFe2/LoteRps";
            homologacao = "http://homo.stm.semfaz.saoluis.ma.gov.br/WsNFe2/LoteRps";
        }

        public void Versao(ref string versao)
        {
            versao = VERSAONOVA;
        }
        
        /// <summary>
        /// Certificate callback for the process-wide ServicePointManager: it logs the server
        /// certificate's subject and accepts the connection only when SslPolicyErrors is None, so
        /// any name mismatch or chain error fails the HTTPS request.
        /// </summary>
        private static bool ValidaCertificado(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            Log.WriteLine("Validando certificado: " + certificate.GetName());
            return sslPolicyErrors == SslPolicyErrors.None;
        }
        
        /// <summary>
        /// Sends a lot of RPS: converts and serializes the request, rewrites its namespaces, signs
        /// it when a certificate is given, calls enviar and converts the reply; there is no try
        /// block, so conversion, XML or network exceptions propagate out of this method.
        /// </summary>
        public void BeltaroEnviarLoteRps(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_saoluis BeltaroEnviarLoteRps " + VERSAO);            
            Municipio.Carrega();
            
            // 1a Parte - ENVIAR um Lote RPS para processamento
              nfse_saoluis_envio.ReqEnvioLoteRPS requisicao = ConverteEnviarLoteRpsEnvio(envio);

              // The 512000 is only the initial capacity; MemoryStream grows when the serialized
              // lot is larger.
              MemoryStream stream = new MemoryStream(512000);
              XmlSerializer serializer = new XmlSerializer(typeof(nfse_saoluis_envio.ReqEnvioLoteRPS));
              serializer.Serialize(stream, requisicao);

              // The serializer leaves the position at the end of the stream, so without this
              // rewind the Read below would copy nothing.
              stream.Seek(0, SeekOrigin.Begin);
              byte[] xml = new byte[stream.Length];
              stream.Read(xml, 0, (int)stream.Length);
              string loteRps = Encoding.UTF8.GetString(xml);
                          
              Log.WriteLine("ENVIO convertido\r\n" + loteRps);         
              
              // Remove a string xmlns="" logo apos o cabecalho do XML
              loteRps = loteRps.Replace(" xmlns=\"\"", "");
              // XmlSerializer declares xsi, xsd and the default namespace, and the two Replace
              // calls cover both attribute orders; the root then declares ns1 and tipos prefixes
              // and a schemaLocation instead of a default namespace, so unprefixed children end up
              // in no namespace.
              loteRps = loteRps.Replace("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://localhost:8080/WsNFe2/lote\"", "xmlns:ns1=\"http://localhost:8080/WsNFe2/lote\" xmlns:tipos=\"http://localhost:8080/WsNFe2/tp\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"http://localhost:8080/WsNFe2/lote http://localhost:8080/WsNFe2/xsd/ReqEnvioLoteRPS.xsd\"");
              loteRps = loteRps.Replace("xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns=\"http://localhost:8080/WsNFe2/lote\"", "xmlns:ns1=\"http://localhost:8080/WsNFe2/lote\" xmlns:tipos=\"http://localhost:8080/WsNFe2/tp\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"http://localhost:8080/WsNFe2/lote http://localhost:8080/WsNFe2/xsd/ReqEnvioLoteRPS.xsd\"");
              // Replaces every occurrence of the text, so the opening and closing root tags gain
              // the ns1 prefix and so does the file name inside the schemaLocation inserted just
              // above.
              loteRps = loteRps.Replace("ReqEnvioLoteRPS", "ns1:ReqEnvioLoteRPS");

              // Parsing here also checks that the string rewriting still produced well-formed XML;
              // an XmlException stops the send before anything reaches the service.
              XmlDocument doc = new XmlDocument();
              doc.LoadXml(loteRps);
              
              // With no certificate the lot is sent unsigned and the https branch below is the
              // only other place the certificate matters.
              if (certificado != null)
              {
                Log.WriteLine("certificado versao: " + certificado.Version);
                Log.WriteLine("certificado expira: " + certificado.GetExpirationDateString());
                // Receives the document by ref together with the element name "Cabecalho";
                // whatever it changes in doc is what gets sent.
                AssinadorXml.AssinaXML(certificado, "Cabecalho", null, null, ref doc);
              }
              // The outgoing text is re-read from the document so the signing result is included.
              loteRps = doc.OuterXml;
              Log.WriteLine("ENVIO assinado\r\n" + loteRps);                 
                              
              proxy_nfse.LoteRpsService ws = new proxy_nfse.LoteRpsService();
              ws.Url = url;
 
              // These ServicePointManager settings apply to the whole process, not only this
              // request, and are set again on every call.
              ServicePointManager.Expect100Continue = false;
              ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls;
              
              //Tratamento para servico https (certificado do cliente)
              if (url.StartsWith("https"))
              {
                  // Assigning the callback replaces any callback already installed in the process,
                  // and the client certificate is attached only for https URLs.
                  ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(ValidaCertificado);
                  ws.ClientCertificates.Add(certificado);
              }
                            
              // Synchronous call; the returned string is the service's XML reply, logged and kept
              // raw before conversion.
              String retPref = ws.enviar(loteRps);
             
              Log.WriteLine("RESPOSTA\r\n" + retPref);
              // Kept so the raw reply is available to the archiving calls that other operations
              // make after converting.
              gsXmlPrefeitura = retPref;
             
              // 2a Parte - converter resposta
              resposta = converteEnviarLoteRpsRespostaOrig(retPref, envio); // retorna resposta no padrao R09
        }
        
        
        
        /// <summary>
        /// The synchronous variant is answered with the common "operation not implemented" response
        /// and makes no call to the service.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
            Log.WriteLine("plugin_saoluis BeltaroEnviarLoteRpsSincrono " + VERSAO);
            resposta = nfsecomum.Rotinas.OperacaoNaoImplementada("EnviarLoteRpsSincrono");
        }
        
        /// <summary>
        /// Returns the common "operation not implemented" response for the situation query.
        /// </summary>
        private string ConsultarSituacaoLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado)
        {
            return nfsecomum.Rotinas.OperacaoNaoImplementada("ConsultarSituacaoLoteRps");
        }
        
        /// <summary>
        /// Queries a lot by its protocol; on success the reply converter writes CompNfse files
        /// under DIR_RETORNO and sets gsNumeroNota, which then triggers archiving of the raw reply.
        /// </summary>
        public void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_saoluis BeltaroConsultarLoteRps " + VERSAO);
            // Cleared first so a note number left over from an earlier call cannot trigger
            // archiving when this reply carries no note.
            gsNumeroNota = "";

            string cnpjPref = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item.Trim();

            // The success path of converteConsultarLoteRpsRespostaOrig writes files into this
            // directory, so it has to exist before the conversion.
            if (!Directory.Exists(DIR_RETORNO))
                Directory.CreateDirectory(DIR_RETORNO);
                        
            Municipio.Carrega();
            
            // The protocol received from the send step becomes NumeroLote here;
            // converteEnviarLoteRpsRespostaOrig puts the lot number into Protocolo, so the two
            // round-trip.
            nfse_saoluis_consultalote.ReqConsultaLote requisicao = ConverteConsultarLoteRpsEnvio(envio);

            MemoryStream stream = new MemoryStream(512000);
            XmlSerializer serializer = new XmlSerializer(typeof(nfse_saoluis_consultalote.ReqConsultaLote));
            serializer.Serialize(stream, requisicao);

            stream.Seek(0, SeekOrigin.Begin);
            byte[] xml = new byte[stream.Length];
            stream.Read(xml, 0, (int)stream.Length);
            string loteRps = Encoding.UTF8.GetString(xml);
                          
            Log.WriteLine("ENVIO convertido\r\n" + loteRps); 

            // Unlike the send and cancel paths, this request goes out exactly as serialized, with
            // no namespace rewriting and no signature.
            proxy_nfse.LoteRpsService ws = new proxy_nfse.LoteRpsService();
              ws.Url = url;
 
              ServicePointManager.Expect100Continue = false;
              ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls;
              
              //Tratamento para servico https (certificado do cliente)
              if (url.StartsWith("https"))
              {
                  ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(ValidaCertificado);
                  ws.ClientCertificates.Add(certificado);
              }
                            
              string retPref = ws.consultarLote(loteRps); 
             
              Log.WriteLine("RESPOSTA\r\n" + retPref);
              gsXmlPrefeitura = retPref;
           
            // CONVERTE resposta para o padrao R09
            resposta = converteConsultarLoteRpsRespostaOrig(retPref, envio, url);

            // Gravar Nota Enviada na Transferência
              if(gsNumeroNota != ""){
                  // Only reached when the conversion found a note; an error reply leaves
                  // gsNumeroNota empty and nothing is archived.
                  GravaXmlPrefeitura.GravaXmlPrefeituraConsulta(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, gsNumeroNota, gsXmlPrefeitura);
              }
        }
        
        /// <summary>
        /// Queries one NFS-e by its RPS number; the request is rewritten but not signed, and the
        /// reply is converted by converteConsultarNfseRpsRespostaArq, which also sets gsNumeroNota
        /// on success.
        /// </summary>
        public void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_saoluis BeltaroConsultarNfseRps " + VERSAO);
            gsNumeroNota = "";
            
            Municipio.Carrega();
             
            nfse_saoluis_consultanfseerps.ReqConsultaNFSeRPS requisicao = ConverteConsultarNfseRpsEnvio(envio);
                   
            MemoryStream stream = new MemoryStream(512000);
            XmlSerializer serializer = new XmlSerializer(typeof(nfse_saoluis_consultanfseerps.ReqConsultaNFSeRPS));
            serializer.Serialize(stream, requisicao);

            stream.Seek(0, SeekOrigin.Begin);
            byte[] xml = new byte[stream.Length];
            stream.Read(xml, 0, (int)stream.Length);
            string loteRps = Encoding.UTF8.GetString(xml);
                          
            Log.WriteLine("ENVIO convertido\r\n" + loteRps); 
            
            // Remove a string xmlns="" logo apos o cabecalho do XML 
            loteRps = loteRps.Replace(" xmlns=\"\"", "");
            loteRps = loteRps.Replace("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://localhost:8080/WsNFe2/lote\"", "xmlns:ns1=\"http://localhost:8080/WsNFe2/lote\" xmlns:tipos=\"http://localhost:8080/WsNFe2/tp\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"http://localhost:8080/WsNFe2/lote http://localhost:8080/WsNFe2/xsd/ReqConsultaNFSeRPS.xsd\"");
            loteRps = loteRps.Replace("ReqConsultaNFSeRPS", "ReqConsultaNFSeRPS");
            // Only the exact tags "<Cabecalho>" and "<Lote>" match; the explicit empty namespace
            // keeps these two children in no namespace whichever namespace declaration survives on
            // the root.
            loteRps = loteRps.Replace("<Cabecalho>", "<Cabecalho xmlns=\"\">");
            loteRps = loteRps.Replace("<Lote>", "<Lote xmlns=\"\">");
            
            Log.WriteLine("ENVIO convertido\r\n" + loteRps); 

            proxy_nfse.LoteRpsService ws = new proxy_nfse.LoteRpsService();
              ws.Url = url;
 
              ServicePointManager.Expect100Continue = false;
              ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls;
              
              //Tratamento para servico https (certificado do cliente)
              if (url.StartsWith("https"))
              {
                  ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(ValidaCertificado);
                  ws.ClientCertificates.Add(certificado);
              }
                            
              // Synchronous call to consultarNFSeRps with the rewritten, unsigned request.
              String retPref = ws.consultarNFSeRps(loteRps); 

              Log.WriteLine("RESPOSTA\r\n" + retPref);
              gsXmlPrefeitura = retPref;
            
              // CONVERTE resposta para o padrao R09
              resposta = converteConsultarNfseRpsRespostaArq(retPref, envio, url);
              Log.WriteLine("RESPOSTA convertida\r\n" + retPref);
              
              // Gravar Nota Enviada na Transferência
              if(gsNumeroNota != ""){
                  // Archives the raw reply only when the converter extracted a note number.
                  GravaXmlPrefeitura.GravaXmlPrefeituraConsulta(envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item, gsNumeroNota, gsXmlPrefeitura);
              }
        }
        
        /// <summary>
        /// Answers a query by NFS-e number entirely from local files, with no call to the web
        /// service; the file is the one the lot query saved under the note number.
        /// </summary>
        public void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_saoluis BeltaroConsultarNfse " + VERSAO);
            gsNumeroNota = "";
            
            try
            {
                //Traz os arquivos correspondentes a nota informada
                string cnpjPref = envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item.Trim();
                Log.WriteLine("Diretorio de Retorno: " + DIR_RETORNO);
                if (!Directory.Exists(DIR_RETORNO))
                {
                    Directory.CreateDirectory(DIR_RETORNO);
                }

                string[] vetorArquivos = null;    
                
                // Garda o numero da nota para que a descrição do log seja registrada o numero da nota
                String numeroNota = envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseFinal;
                // Numbers longer than 9 characters lose their first 4 characters and leading
                // zeros, e.g. "2021000000123" becomes "000000123" and then "123"; shorter numbers
                // are used as given and leave gsNumeroNota empty, so nothing is archived for them.
                if( numeroNota.Length > 9 ){
                    numeroNota = numeroNota.Substring(4);
                    numeroNota = int.Parse(numeroNota).ToString();
                    gsNumeroNota = numeroNota;
                }
                
                // busca o numero e serie em cada arquivo
                string numeroArquivos = cnpjPref + "." + numeroNota + ".xml";
                // The name already contains a dot, so retornaArquivos adds no extension and,
                // without a '|' in it, returns a single name.
                vetorArquivos = retornaArquivos(numeroArquivos);
                for (int i = 0; i < vetorArquivos.Length; i++)
                {
                   // If several names were given, the resposta of the last one processed is the
                   // one that remains.
                   if (!File.Exists(Path.Combine(DIR_RETORNO, vetorArquivos[i])))
                   {
                       Log.WriteLine("Arquivo " + vetorArquivos[i] + ", não encontrado!");
                       resposta = "<ConsultarNfseFaixaResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Numero de nota informado inexistente!</Mensagem><Correcao>Informe outro numero!</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseFaixaResposta>";
                   }
                   else
                   {                    
                       Log.WriteLine("Arquivo " + vetorArquivos[i] + ", encontrado com sucesso !");
                       XmlDocument doc = new XmlDocument();
                       // The saved file already holds a CompNfse element, so its OuterXml is
                       // embedded as-is inside ListaNfse.
                       doc.Load(Path.Combine(DIR_RETORNO, vetorArquivos[i]));

                       //Monta resposta
                       resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n<ListaNfse>\n" +
                           doc.OuterXml +
                           "</ListaNfse>\n</ConsultarNfseFaixaResposta>";

                       // Here the archived text is the composed response, not a reply from the
                       // service.
                       gsXmlPrefeitura = resposta;

                       if (gsNumeroNota != "")
                       {
                           GravaXmlPrefeitura.GravaXmlPrefeituraConsulta(envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item, gsNumeroNota, gsXmlPrefeitura);
                       }
                   }                      
                }
            }
            catch
            {
                // Any exception, including a non-numeric note number in int.Parse or an unreadable
                // file, ends in a generic E99 error response.
                Log.WriteLine("Nota com erro 2: catch");
                resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>1</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_saoluis</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";
            }            
            Log.WriteLine("RESPOSTA convertida\r\n" + resposta);
        }
        
        /// <summary>
        /// Cancels an NFS-e: the verification code is read from the file saved by the lot query,
        /// then a cancellation request is built, rewritten, signed and sent through cancelar.
        /// </summary>
        public void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_saoluis BeltaroCancelarNfse " + VERSAO);
            gsNumeroNota = "";
            
            Municipio.Carrega();
            
            // Traz do diretorio temporario o arquivo xml de retorno da nota 
            bool achou = false;
            // The same string carries either the verification code or a ready error response;
            // achou tells which, and only a found code leads to a request.
            String codVer = retornaCodVerificacao(envio, out achou);            
            
            if(!achou){ // não achou arquivo de envio
                resposta = codVer;
            }else {
                // The verification code found on disk is placed into the single note of the
                // cancellation lot.
                nfse_saoluis_cancelamento.ReqCancelamentoNFSe requisicao = ConverteCancelarNfseEnvio(envio, codVer);

                MemoryStream stream = new MemoryStream(512000);
                XmlSerializer serializer = new XmlSerializer(typeof(nfse_saoluis_cancelamento.ReqCancelamentoNFSe));
                serializer.Serialize(stream, requisicao);

                stream.Seek(0, SeekOrigin.Begin);
                byte[] xml = new byte[stream.Length];
                stream.Read(xml, 0, (int)stream.Length);
                string loteRps = Encoding.UTF8.GetString(xml);
                                
                Log.WriteLine("ENVIO convertido\r\n" + loteRps);
                // Prefixes the tag before checking for the serializer's xsd-first declaration
                // order, so both branches start from the ns1-prefixed root.
                loteRps = loteRps.Replace("ReqCancelamentoNFSe", "ns1:ReqCancelamentoNFSe");
                
                // Remove a string xmlns="" logo apos o cabecalho do XML 
                if(loteRps.Contains("ns1:ReqCancelamentoNFSe xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns=\"http://localhost:8080/WsNFe2/lote\">")){
                  // In either ordering the schemaLocation ends up naming
                  // "ns1:ReqCancelamentoNFSe.xsd".
                  loteRps = loteRps.Replace("ns1:ReqCancelamentoNFSe xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns=\"http://localhost:8080/WsNFe2/lote\">", "ns1:ReqCancelamentoNFSe xmlns:ns1=\"http://localhost:8080/WsNFe2/lote\" xmlns:tipos=\"http://localhost:8080/WsNFe2/tp\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"http://localhost:8080/WsNFe2/lote http://localhost:8080/WsNFe2/xsd/ns1:ReqCancelamentoNFSe.xsd\">");
                }else{
                  // Path for the xsi-first attribute order: empty namespaces are dropped and the
                  // default namespace is replaced by the ns1 and tipos declarations.
                  loteRps = loteRps.Replace(" xmlns=\"\"", "");
                  loteRps = loteRps.Replace("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://localhost:8080/WsNFe2/lote\"", "xmlns:ns1=\"http://localhost:8080/WsNFe2/lote\" xmlns:tipos=\"http://localhost:8080/WsNFe2/tp\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"http://localhost:8080/WsNFe2/lote http://localhost:8080/WsNFe2/xsd/ReqCancelamentoNFSe.xsd\"");
                  loteRps = loteRps.Replace("xsd/ReqCancelamentoNFSe", "xsd/ns1:ReqCancelamentoNFSe");
                }

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(loteRps);

                if (certificado != null)
                {
                  Log.WriteLine("certificado versao: " + certificado.Version);
                  Log.WriteLine("certificado expira: " + certificado.GetExpirationDateString());
                  // Here the signed element is "Lote" with the attribute name "Id", unlike the
                  // send path which passes "Cabecalho" and no attribute.
                  AssinadorXml.AssinaXML(certificado, "Lote", "Id", null, ref doc);
                }
                loteRps = doc.OuterXml;
                Log.WriteLine("ENVIO assinado\r\n" + loteRps);            
                           
                proxy_nfse.LoteRpsService ws = new proxy_nfse.LoteRpsService();
                ws.Url = url;
                Log.WriteLine("URL:" + ws.Url);

                
                ServicePointManager.Expect100Continue = false;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls;
                
                //Tratamento para servico https (certificado do cliente)
                if (url.StartsWith("https"))
                {
                    ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(ValidaCertificado);
                    ws.ClientCertificates.Add(certificado);
                }
                              
                // Synchronous call; as in the other paths, a network or SOAP failure propagates
                // out of this method.
                String retPref = ws.cancelar(loteRps); 
               
                Log.WriteLine("RESPOSTA\r\n" + retPref);
                gsXmlPrefeitura = retPref;
               
              // 2a Parte - converter resposta
              resposta = converteCancelarNfseRespostaOrig(retPref, envio);
              
              // Both reply converters set gsNumeroNota only when the reply carries a NumeroNota,
              // so error replies are not archived.
              if(gsNumeroNota != "")
              {
                  GravaXmlPrefeitura.GravaXmlPrefeituraCancelamento(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item, gsNumeroNota, gsXmlPrefeitura);
              }
            }// foi achado nota  
        }
        
        // Salvar XML de retorno no diretorio de processos 
        private void GravaRetornoConsultarLote(String resposta, String chave)
        {            
            // Creates or overwrites the file named by chave inside DIR_RETORNO and writes resposta
            // followed by a line break.
            StreamWriter sw1 = new StreamWriter(Path.Combine(DIR_RETORNO, chave));
            sw1.WriteLine(resposta);
            sw1.Close();
        }
        
        /// <summary>
        /// Builds the service's lot request: a header with token, city, sender and running totals,
        /// then one tpRPS per RPS with tomador data, taxation, retentions, items and a SHA-1 based
        /// Assinatura; ListaRps and ComplementoRps are indexed in parallel and need at least QtdRPS
        /// entries each.
        /// </summary>
        public nfse_saoluis_envio.ReqEnvioLoteRPS ConverteEnviarLoteRpsEnvio(BeltaroEnviarLoteRpsEnvio orig)
        {
            nfse_saoluis_envio.ReqEnvioLoteRPS conv = new nfse_saoluis_envio.ReqEnvioLoteRPS();            
            
            // Cabecalho 
            nfse_saoluis_envio.ReqEnvioLoteRPSCabecalho conCab = new nfse_saoluis_envio.ReqEnvioLoteRPSCabecalho();
            // The token is set only when the configurator returns a non-empty value; otherwise
            // TokenEnvio keeps its default.
            string chave = Funcoes.FunGenericas.BuscaChaveConfigurador(orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item);
            if(chave.Length > 0)
              conCab.TokenEnvio = chave;
              
            conv.Cabecalho = conCab;
            // Municipio.Pesquisa gives the SIAFI code as text, e.g. IBGE 2111300 gives "0921",
            // which converts to 921, the same value the other converters set as a constant.
            conCab.CodCidade = Convert.ToUInt32( Municipio.Pesquisa(orig.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio));
            conCab.CPFCNPJRemetente = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;            
            conCab.RazaoSocialRemetente = orig.ComplementoLote.DadosPrestador.RazaoSocial; 
            
            conCab.transacao = true;            
            // Formatting to "yyyy-MM-dd" and converting back drops the time, so both dates are
            // today at midnight.
            conCab.dtFim = Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd"));
            conCab.dtInicio = Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd"));
            // QtdRPS drives both the RPS array size and the loop below, so it has to match the
            // number of entries in ListaRps.
            conCab.QtdRPS = orig.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps;           
            // Starts at zero because the loop adds each RPS's values to these header totals.
            conCab.ValorTotalServicos = 0; // soma de todos os valores de servicos, das notasDeclaracaoPrestacaoServicoServico 
            conCab.ValorTotalDeducoes = 0; // soma de todos os vlalores do item de Deducoes das notas

            conCab.Versao = Convert.ToInt64("1"); // ENVIAR 1. Chumbado    
            
            conCab.MetodoEnvio = nfse_saoluis_envio.tpMetodoEnvio.WS;
       
            // Lote
            nfse_saoluis_envio.tpLote conLote = new nfse_saoluis_envio.tpLote();
            conv.Lote = conLote;
            conv.Lote.Id = orig.EnviarLoteRpsEnvio.LoteRps.Id; //Id do Lote completo, campo id na tag do lote no xml de origem
            // Each slot is filled by the loop; a QtdRPS of zero produces an empty RPS array and
            // zero totals.
            conv.Lote.RPS = new nfse_saoluis_envio.tpRPS[Convert.ToInt32(conCab.QtdRPS)];

            // LISTA RPS
            
            for(int i=0; i < conCab.QtdRPS; i++)
            {
                nfse_saoluis_envio.tpRPS conRPS = new nfse_saoluis_envio.tpRPS();              
                conv.Lote.RPS[i] = conRPS;
                // ORIGEM DO ENVIO                 
                tcInfDeclaracaoPrestacaoServico infDPS = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;                
                // The RPS, service and value data are read from the same declaration entry, while
                // ComplementoRps[i] supplies the tomador city name and the description.
                tcInfRps infRPS = infDPS.Rps;
                tcDadosServico infSrv = infDPS.Servico;
                tcValoresDeclaracaoServico infValSrv = infSrv.Valores;

                // These two IBGE codes are compared only in case 4 of the exigibility switch
                // below.
                int codMunPref = orig.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio;
                int codMunPrest= infDPS.Servico.CodigoMunicipio;
                
                // Inicializacao de variaveis para tratamentos de Telefone "(DDD) #### #####" do Tomador
                string telTomador = "";
                string dddFone = "";
                string cpfTomador = "";               

                // ORIGEM: Identificacao RPS    
                conRPS.Id = infRPS.Id;
                // Convert.ToInt64 throws on a non-numeric municipal registration, which aborts the
                // whole send.
                conRPS.InscricaoMunicipalPrestador = Convert.ToInt64(orig.ComplementoLote.DadosPrestador.IdentificacaoPrestador.InscricaoMunicipal);
                conRPS.RazaoSocialPrestador = orig.ComplementoLote.DadosPrestador.RazaoSocial;
                conRPS.TipoRPS = nfse_saoluis_envio.tpTipoRPS.RPS; // padrao do RP 002
                conRPS.SerieRPS = nfse_saoluis_envio.tpSerieRPS.NF; // padrao do RP 002
                conRPS.NumeroRPS = Convert.ToInt64(infRPS.IdentificacaoRps.Numero);
                conRPS.DataEmissaoRPS = infRPS.DataEmissao;
                conRPS.SituacaoRPS = nfse_saoluis_envio.tpSituacaoRPS.N; //padrao
                conRPS.SeriePrestacao = nfse_saoluis_envio.tpSeriePrestacao.Item99;                
                // Without a tomador all tomador fields stay unset and cpfTomador stays empty,
                // which the signature string below pads to 14 zeros.
                if(infDPS.Tomador != null)
                {                
                    int codMunTom = infDPS.Tomador.Endereco.CodigoMunicipio;
                    
                    tcDadosTomador infTomador = infDPS.Tomador;
                    // A missing or empty municipal registration of the tomador is sent as
                    // "000000".
                    if((infTomador.IdentificacaoTomador.InscricaoMunicipal == null) | ( infTomador.IdentificacaoTomador.InscricaoMunicipal == "")){
                        conRPS.InscricaoMunicipalTomador = "000000";    
                    }else{
                        conRPS.InscricaoMunicipalTomador = infTomador.IdentificacaoTomador.InscricaoMunicipal;
                    }// fim else

                    conRPS.CPFCNPJTomador = infTomador.IdentificacaoTomador.CpfCnpj.Item;
                    cpfTomador = infTomador.IdentificacaoTomador.CpfCnpj.Item;
                    conRPS.RazaoSocialTomador = infTomador.RazaoSocial;                    
                    conRPS.TipoLogradouroTomador = "-";
                    conRPS.LogradouroTomador = Funcoes.FunGenericas.AlfaTamanhoMax(infTomador.Endereco.Endereco, 49);
                    conRPS.NumeroEnderecoTomador = infTomador.Endereco.Numero;
                    if(infTomador.Endereco.Complemento != null){
                        conRPS.ComplementoEnderecoTomador = Funcoes.FunGenericas.AlfaTamanhoMax(infTomador.Endereco.Complemento, 29);
                    }
                    conRPS.TipoBairroTomador = "-";
                    conRPS.BairroTomador = Funcoes.FunGenericas.AlfaTamanhoMax(infTomador.Endereco.Bairro, 49);
                    // Converts the tomador's IBGE code to the numeric code returned by
                    // Municipio.Pesquisa; an unknown code falls back to the IBGE number itself.
                    conRPS.CidadeTomador = Convert.ToUInt32( Municipio.Pesquisa(infTomador.Endereco.CodigoMunicipio)); 
                    conRPS.CidadeTomadorDescricao = orig.ComplementoRps[i].NomeMunicipioTomador; 
                    conRPS.CEPTomador = infTomador.Endereco.Cep;
                    conRPS.EmailTomador = infTomador.Contato.Email;                                     
                    // This value is provisional: MunicipioPrestacao and its description are
                    // overwritten further down with the service's municipality.
                    conRPS.MunicipioPrestacao =Convert.ToUInt32( Municipio.Pesquisa(infTomador.Endereco.CodigoMunicipio)); 
                    conRPS.MunicipioPrestacaoDescricao = orig.ComplementoRps[i].NomeMunicipioTomador;
                    
                    /// Tratamento de Telefone do Tomador
                    DDDtelefone(infTomador.Contato.Telefone, out dddFone, out telTomador);
                    // Empty strings are assigned when the phone has neither 10 nor 11 digits.
                    conRPS.DDDTomador = dddFone;
                    conRPS.TelefoneTomador = telTomador;
                }// fim infDPS.Tomador != null
                
                // ORIGEM: SERVICO
                conRPS.CodigoAtividade = Convert.ToInt32(infSrv.CodigoTributacaoMunicipio); // Usado no Assinatura. Não usado no XML

                // Correção na Tag <CodigoServico> com possiveis letras para ser convertido para numerico
                conRPS.CodigoServicoSpecified = false;
                // CodigoServicoSpecified becomes true only if the assignment succeeds, so with
                // XmlSerializer the element is left out when the item code is absent or rejected.
                if(infSrv.ItemListaServico != null){
                    try{
                        conRPS.CodigoServico = infSrv.ItemListaServico;
                        conRPS.CodigoServicoSpecified = true;
                    }catch {}
                }

                // The aliquot is copied unchanged from the declaration's values.
                conRPS.AliquotaAtividade = infValSrv.Aliquota;

                string tipoRecolhimento = "";
                // IssRetido 1 sends R (retained) and puts "S" into the signature string; any other
                // value sends A and puts "N".
                if (infSrv.IssRetido == 1)
                {
                    conRPS.TipoRecolhimento = nfse_saoluis_envio.tpTipoRecolhimento.R;
                    tipoRecolhimento = "S";
                }
                else
                {
                    conRPS.TipoRecolhimento = nfse_saoluis_envio.tpTipoRecolhimento.A;
                    tipoRecolhimento = "N";
                }

                string CodigoMunicipioPrestacaoSiaf = "", DescricaoMunicipioPrestacaoSiaf = "";

                // This lookup sets the final municipality of the service from the service's own
                // IBGE code, replacing what the tomador block assigned.
                Municipio.Pesquisa(infDPS.Servico.CodigoMunicipio, out CodigoMunicipioPrestacaoSiaf, out DescricaoMunicipioPrestacaoSiaf);
                conRPS.MunicipioPrestacao = Convert.ToUInt32(CodigoMunicipioPrestacaoSiaf);                 
                conRPS.MunicipioPrestacaoDescricao = DescricaoMunicipioPrestacaoSiaf;  
                // Operacao starts as A and only cases 3 and 5 of the switch change it to C.
                conRPS.Operacao = nfse_saoluis_envio.tpOperacao.A; // A=Aliquota e C=Cortesia(Isenção)
                // C is kept for any ExigibilidadeISS outside 1 to 7.
                nfse_saoluis_envio.tpTributacao conTrib = nfse_saoluis_envio.tpTributacao.C; // Tipo de Tributacao da Nota
                                                
                // Regra de Exigibilidade, Operacao e Tributacao
                //  Retorno do municipio
                //  F Fora do Municipio
                //  K Fora do Municipio sem ISS
                //  C Cortesia(isencao)
                //  T Tributado
                //  E Exigibilidade Suspensa

                switch (infSrv.ExigibilidadeISS)
                {
                  case 1:  
                    conTrib = nfse_saoluis_envio.tpTributacao.T;
                    break;
                  case 2: 
                    conTrib = nfse_saoluis_envio.tpTributacao.E;
                    break;
                  case 3: 
                    conTrib = nfse_saoluis_envio.tpTributacao.C;
                    conRPS.Operacao = nfse_saoluis_envio.tpOperacao.C;
                    break;

                  // Example: a prestador registered under IBGE 2111300 with the service also at
                  // 2111300 gets T; a service at another IBGE code gets E.
                  case 4:
                    // comparar codigos do ibge
                    if (codMunPref == codMunPrest)
                        conTrib = nfse_saoluis_envio.tpTributacao.T;
                    else 
                        conTrib = nfse_saoluis_envio.tpTributacao.E;
                    break;
                  // Case 5 sends tributation F and switches Operacao to C.
                  case 5:
                    conTrib = nfse_saoluis_envio.tpTributacao.F; //"F";
                    conRPS.Operacao = nfse_saoluis_envio.tpOperacao.C;
                    break;
                  // Cases 6 and 7 both map to K and leave Operacao at A.
                  case 6: 
                    conTrib = nfse_saoluis_envio.tpTributacao.K; // "K";
                    break;
                  case 7:
                    conTrib = nfse_saoluis_envio.tpTributacao.K; //"K";
                    break;
                }
                conRPS.Tributacao = conTrib;

                ///////////////////////////////////////////////////////////
                // Calcular Taxas da Nota                                //
                ///////////////////////////////////////////////////////////
                conv.Cabecalho.ValorTotalDeducoes = conv.Cabecalho.ValorTotalDeducoes + infValSrv.ValorDeducoes; // TOTAL GERAL                   
                // The lote service total is net of both discount types, while deductions are
                // summed separately. Each RPS's signature uses its own values instead.
                conv.Cabecalho.ValorTotalServicos = conv.Cabecalho.ValorTotalServicos + infValSrv.ValorServicos - infValSrv.DescontoCondicionado - infValSrv.DescontoIncondicionado;
                // The five retention values are copied as given; their rates below are derived
                // from them.
                conRPS.ValorPIS = infValSrv.ValorPis;
                conRPS.ValorCOFINS = infValSrv.ValorCofins;
                conRPS.ValorINSS = infValSrv.ValorInss;
                conRPS.ValorIR = infValSrv.ValorIr;
                conRPS.ValorCSLL = infValSrv.ValorCsll;                

                // Net value of the RPS, e.g. services 1000.00 with conditional discount 50.00 and
                // unconditional 0 gives 950.00.
                decimal vlrTotalRPS = infValSrv.ValorServicos - (infValSrv.DescontoCondicionado+infValSrv.DescontoIncondicionado);
                
                if(conRPS.ValorPIS > 0){
                    // Each rate is value divided by the net value, cut to at most four decimals,
                    // e.g. 6.50 / 1000.00 = 0.0065 formatted "#.####" as ".0065" and parsed back
                    // to 0.0065; a rate is computed only for a positive value, and then the net
                    // value must not be zero.
                    conRPS.AliquotaPIS = decimal.Parse((conRPS.ValorPIS/vlrTotalRPS).ToString("#.####"));
                }
                if(conRPS.ValorCOFINS > 0){
                    conRPS.AliquotaCOFINS = decimal.Parse((conRPS.ValorCOFINS/vlrTotalRPS).ToString("#.####"));
                }
                if(conRPS.ValorINSS > 0){
                    conRPS.AliquotaINSS = decimal.Parse((conRPS.ValorINSS/vlrTotalRPS).ToString("#.####"));
                }
                if(conRPS.ValorIR > 0){
                    conRPS.AliquotaIR = decimal.Parse((conRPS.ValorIR/vlrTotalRPS).ToString("#.####"));
                }
                if(conRPS.ValorCSLL > 0 ){
                    conRPS.AliquotaCSLL = decimal.Parse((conRPS.ValorCSLL/vlrTotalRPS).ToString("#.####"));
                }
                // A single space is sent in place of an empty or missing observation.
                if(orig.ComplementoRps[i].Observacao == "" || orig.ComplementoRps[i].Observacao == null)
                {
                   conRPS.DescricaoRPS = " ";  
                }
                else
                {
                   conRPS.DescricaoRPS = orig.ComplementoRps[i].Observacao;
                }
                
                // Telefone do Prestador
                DDDtelefone(orig.ComplementoLote.DadosPrestador.Contato.Telefone, out dddFone, out telTomador);
                // Reusing the phone locals does not touch the tomador fields, which were already
                // copied into conRPS.
                conRPS.DDDPrestador = dddFone;
                conRPS.TelefonePrestador = telTomador;
                // RPS Itens
                conRPS.Itens = new nfse_saoluis_envio.tpItens[orig.ComplementoServicos.Length];
                // The array has one slot per complement item of the whole lot, and every slot gets
                // an object, but only items that belong to this RPS are filled in.
                nfse_saoluis_envio.tpItens[] DiscrimItens = conRPS.Itens;
                int contadorDiscrim = 0;
                
                // Complement items are matched to the current RPS by number, series and type,
                // since ComplementoServicos is shared by every RPS in the lot.
                for(int c = 0; c < orig.ComplementoServicos.Length; c++)
                {
                    nfse_saoluis_envio.tpItens RPSitens = new nfse_saoluis_envio.tpItens();
                    DiscrimItens[c] = RPSitens;                    
                    tcIdentificacaoRps IdenRps = orig.ComplementoServicos[c].IdentificacaoRps;

                    if( IdenRps.Numero.Equals(infRPS.IdentificacaoRps.Numero) &&
                        IdenRps.Serie.Equals(infRPS.IdentificacaoRps.Serie) &&
                        IdenRps.Tipo.Equals(infRPS.IdentificacaoRps.Tipo))
                    {
                      // Variaveis de controle para desconto
                      decimal vlrQtde =0, vlrUnitario =0, vlrTotal=0;
                      tcComplementoServico detalhe = orig.ComplementoServicos[c];
                      contadorDiscrim = contadorDiscrim + 1;
                      // Quantity times unit price rounded to two decimals, e.g. 3 × 3.333 = 9.999
                      // becomes 10.00.
                      vlrTotal = detalhe.Quantidade * detalhe.ValorUnitario; /// Valor unitario e ValorTotal são O VALOR TOTAL, QTDE = 1 SE APLICA DESCONTO;
                      vlrTotal = decimal.Parse( String.Format("{0:0.00}",vlrTotal));  
				              
			                decimal vlrDesconto = detalhe.Servico.Valores.DescontoCondicionado+detalhe.Servico.Valores.DescontoIncondicionado;
                      // With a discount the item is sent as quantity 1 with unit and total equal
                      // to the discounted value, e.g. 3 × 10.00 with 5.00 of discount becomes 1 ×
                      // 25.00 = 25.00; without a discount quantity and unit price go through
                      // unchanged.
                      if(vlrDesconto > 0){ 
                          vlrQtde = 1;
                          vlrTotal = vlrTotal - vlrDesconto;
                          vlrUnitario = vlrTotal; /// valor Total e valor unitario são iguais quando se aplica desconto;                                                     
                     }else{
                          vlrQtde = detalhe.Quantidade;
                          vlrUnitario = detalhe.ValorUnitario;
                     }

                     RPSitens.DiscriminacaoServico = detalhe.Servico.Discriminacao;
                     RPSitens.Quantidade = vlrQtde;
                     RPSitens.ValorUnitario = vlrUnitario;
                     RPSitens.ValorTotal = vlrTotal;
                     // Every matched item is flagged as taxable, and TributavelSpecified makes the
                     // serializer emit the flag.
                     RPSitens.Tributavel = nfse_saoluis_envio.tpItemTributavel.S;
                     RPSitens.TributavelSpecified = true;  
                    } // FIM IF ITENS
                   
                    // Limita a quantidade de itens da nota
                    if(contadorDiscrim > 25 ){
                        // The counter is checked after each complement item, so the loop stops
                        // right after the 26th matching item and the slots after it stay null.
                        break;
                    }
                    
                } //for itens
                
                // Net value minus deductions, formatted to 13 integer and 2 decimal digits with
                // the separator stripped, e.g. 1234.50 becomes "0000000001234.50" and then
                // "000000000123450".
                String valorTotal = (vlrTotalRPS - infValSrv.ValorDeducoes).ToString("0000000000000.00").Replace(".","").Replace(",","");
                String valorTotalDeducoes = infValSrv.ValorDeducoes.ToString("0000000000000.00").Replace(".","").Replace(",","");                
                // Fixed-width layout: registration padded to 11, series right-padded to 5, RPS
                // number to 12, date as yyyyMMdd, tributation letter, a space, situation, S or N
                // for retained ISS, two 15-digit amounts, activity code to 10 and tomador CPF/CNPJ
                // to 14.
                string varValidacao = orig.ComplementoLote.DadosPrestador.IdentificacaoPrestador.InscricaoMunicipal.PadLeft(11,'0') + infRPS.IdentificacaoRps.Serie.PadRight(5,' ') + infRPS.IdentificacaoRps.Numero.PadLeft(12,'0') + infRPS.DataEmissao.ToString("yyyyMMdd") + conRPS.Tributacao + " " +  conRPS.SituacaoRPS + tipoRecolhimento + valorTotal + valorTotalDeducoes + conRPS.CodigoAtividade.ToString().PadLeft(10,'0') + cpfTomador.PadLeft(14,'0'); 
                // HashSenha returns the 28-character Base64 of a 20-byte SHA-1, and GetBytes
                // copies those characters as two bytes each, so Assinatura receives 56 bytes.
                conRPS.Assinatura = GetBytes(HashSenha(varValidacao));
            } // for notas
            
            return conv; 
        }
        
        /// <summary>
        /// Builds the lot query header only; the city is fixed at 921 and the lot number comes from
        /// the protocol.
        /// </summary>
        public nfse_saoluis_consultalote.ReqConsultaLote ConverteConsultarLoteRpsEnvio(BeltaroConsultarLoteRpsEnvio orig)
        {
            nfse_saoluis_consultalote.ReqConsultaLote resp = new nfse_saoluis_consultalote.ReqConsultaLote();
            
            resp.Cabecalho = new nfse_saoluis_consultalote.ReqConsultaLoteCabecalho();            
            resp.Cabecalho.CodCidade = 921;
            resp.Cabecalho.CPFCNPJRemetente = orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
            // A non-numeric protocol makes Convert.ToInt64 throw, and since the caller has no try
            // block the exception leaves BeltaroConsultarLoteRps.
            resp.Cabecalho.NumeroLote = Convert.ToInt64(orig.ConsultarLoteRpsEnvio.Protocolo);
            resp.Cabecalho.Versao = 1;
            
            string chave = Funcoes.FunGenericas.BuscaChaveConfigurador(orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item);
            if(chave.Length > 0)
              resp.Cabecalho.TokenEnvio = chave;
                  
            return resp;
        }
        
        /// <summary>
        /// Builds a query for exactly one RPS, identified by the prestador's municipal
        /// registration, the RPS number and series of service 99.
        /// </summary>
        public nfse_saoluis_consultanfseerps.ReqConsultaNFSeRPS ConverteConsultarNfseRpsEnvio(BeltaroConsultarNfseRpsEnvio orig)
        {
          
            nfse_saoluis_consultanfseerps.ReqConsultaNFSeRPS resp = new nfse_saoluis_consultanfseerps.ReqConsultaNFSeRPS();
                
            resp.Cabecalho = new nfse_saoluis_consultanfseerps.ReqConsultaNFSeRPSCabecalho();
            resp.Cabecalho.CodCidade = 921;
            resp.Cabecalho.CPFCNPJRemetente = orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item;
            resp.Cabecalho.transacao = true;
            resp.Cabecalho.Versao = 1;
                
            string chave = Funcoes.FunGenericas.BuscaChaveConfigurador(orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item);
            if(chave.Length > 0)
              resp.Cabecalho.TokenEnvio = chave;
                
           resp.Lote = new nfse_saoluis_consultanfseerps.tpLoteConsultaNFSe();            
           // The array always holds exactly one element, the RPS of this query.
           resp.Lote.RPSConsulta = new nfse_saoluis_consultanfseerps.tpRPSConsultaNFSe[1];
                    
           nfse_saoluis_consultanfseerps.tpRPSConsultaNFSe RPSConsulta = new nfse_saoluis_consultanfseerps.tpRPSConsultaNFSe();            
           resp.Lote.RPSConsulta[0] = RPSConsulta;           
           RPSConsulta.InscricaoMunicipalPrestador = Convert.ToInt64(orig.ConsultarNfseRpsEnvio.Prestador.InscricaoMunicipal);
           RPSConsulta.NumeroRPS = Convert.ToInt64(orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero);           
           RPSConsulta.SeriePrestacao = nfse_saoluis_consultanfseerps.tpSeriePrestacao.Item99;            

            return resp;
        }

        public nfse_saoluis_consulta_notas.ReqConsultaNotas ConverteConsultarNfseEnvio(BeltaroConsultarNfseEnvio orig)
        {
            nfse_saoluis_consulta_notas.ReqConsultaNotas resp = new nfse_saoluis_consulta_notas.ReqConsultaNotas();
            
            return resp;
        }
        
        /// <summary>
        /// Builds a cancellation lot with one note; the lot and the note share the pedido's Id, and
        /// the verification code comes from the file saved by the lot query.
        /// </summary>
        public nfse_saoluis_cancelamento.ReqCancelamentoNFSe ConverteCancelarNfseEnvio(BeltaroCancelarNfseEnvio orig, string codVer)
        {
            nfse_saoluis_cancelamento.ReqCancelamentoNFSe resp = new nfse_saoluis_cancelamento.ReqCancelamentoNFSe();
           
            resp.Cabecalho = new nfse_saoluis_cancelamento.ReqCancelamentoNFSeCabecalho();
            resp.Cabecalho.CodCidade = 921;          
            resp.Cabecalho.CPFCNPJRemetente = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            resp.Cabecalho.transacao = true;
            resp.Cabecalho.Versao = 1;            
            
            resp.Lote = new nfse_saoluis_cancelamento.tpLoteCancelamentoNFSe();
            resp.Lote.Id = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.Id;
            resp.Lote.Nota = new nfse_saoluis_cancelamento.tpNotaCancelamentoNFSe[1];
            
            nfse_saoluis_cancelamento.tpNotaCancelamentoNFSe notaCanc = new nfse_saoluis_cancelamento.tpNotaCancelamentoNFSe();
            resp.Lote.Nota[0] = notaCanc;          
            notaCanc.CodigoVerificacao = codVer;
            notaCanc.Id = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.Id;
            notaCanc.InscricaoMunicipalPrestador = Convert.ToInt64(orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal);
            // The cancellation reason is always the same fixed text, whatever the caller sent.
            notaCanc.MotivoCancelamento = "Digitação";
            
            string strNumNota = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
            // Numbers longer than 12 characters lose their first 4 characters, e.g.
            // "2021000000123" becomes "000000123", which converts to 123.
            if (strNumNota.Length > 12)
                strNumNota = strNumNota.Substring(4);
           
            notaCanc.NumeroNota = Convert.ToInt64(strNumNota);          
            
            return resp;
        }
        
        // ***************** METODOS PARA O CONVERTE ORIGINAL *************//
        private string converteEnviarLoteRpsRespostaOrig(string respPref, BeltaroEnviarLoteRpsEnvio envio)
        {
          // Turns the send reply into EnviarLoteRpsResposta; it returns the empty string when the
          // reply is neither successful nor has an Erros element.
          string conv = ""; // RESPOSTA CONVERTIDA
          
          string cnpjPref = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;          
          string codErro = "";
                
          XmlDocument xmlRetorno = new XmlDocument();          
          // With no resolver the parser does not fetch external DTDs or entities referenced by the
          // reply.
          xmlRetorno.XmlResolver = null;
          XmlNodeList oNumeroLote = null;
          XmlNodeList oDataEnvio = null;
          XmlNodeList oErros = null;              
          XmlNodeList oCode = null;
          XmlNodeList oDescri = null;
          XmlNodeList oSucesso = null;     
          XmlNodeList ochaveNFSERPS = null;
          
          try
          {
              xmlRetorno.LoadXml(respPref);
              // <Sucesso>
              oSucesso = xmlRetorno.GetElementsByTagName("Sucesso", "*");
              
              // NumeroLote
              oNumeroLote = xmlRetorno.GetElementsByTagName("NumeroLote", "*");

              // DataEnvioLote
              oDataEnvio = xmlRetorno.GetElementsByTagName("DataEnvioLote", "*");
              
              // Qtd Erros
              oErros = xmlRetorno.GetElementsByTagName("Erros", "*");              
              
              // Codigos do Erro
              oCode = xmlRetorno.GetElementsByTagName("Codigo", "*");

              // Descricoes do Erro
              oDescri = xmlRetorno.GetElementsByTagName("Descricao", "*");

              // ChavesNFSERPS
              ochaveNFSERPS = xmlRetorno.GetElementsByTagName("ChavesNFSeRPS", "*");              

              // A reply without a Sucesso element makes the indexer return null, and the resulting
              // exception ends in the catch's E99 response.
              if(oSucesso[0].InnerText.Equals("true"))
              {                  
                  // The lot number is returned both as NumeroLote and as Protocolo, which is what
                  // the lot query later converts back into NumeroLote.
                  conv = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><NumeroLote>" + oNumeroLote[0].InnerText + "</NumeroLote><DataRecebimento>" + oDataEnvio[0].InnerText +  "</DataRecebimento><Protocolo>" + oNumeroLote[0].InnerText + "</Protocolo></EnviarLoteRpsResposta>";
                  return conv;
              }
              
              // Erros is the container; the list is then rebound to the individual Erro elements
              // so each error becomes one or more messages.
              if(oErros != null && oErros.Count > 0)
              {
                oErros = xmlRetorno.GetElementsByTagName("Erro", "*");
                string dados = "";
                         
                foreach (XmlNode erros in oErros) 
                {
                  if(oCode.Count > 0){
                      // Uses each Erro's first child as its code, truncated to 4 characters, and its
                      // second child as the description.
                      codErro = erros.ChildNodes.Item(0).InnerText.Length > 4 ? erros.ChildNodes.Item(0).InnerText.Substring(0, 4) : erros.ChildNodes.Item(0).InnerText;
                      // Descriptions are split into pieces of 200 characters, so a 450-character
                      // text gives three messages with the same code holding 200, 200 and 50
                      // characters.
                      foreach(string vDesc in ChunksUpto(erros.ChildNodes.Item(1).InnerText, 200)){
                        dados += "<MensagemRetorno><Codigo>" + codErro + "</Codigo><Mensagem>" + vDesc + "</Mensagem></MensagemRetorno>";
                      }
                  }else{
                      // When the reply has no Codigo element at all, every error is reported with
                      // code 99 and its whole text as the message.
                      codErro = "99";     
                      foreach(string vDesc in ChunksUpto(erros.InnerText, 200)){
                        dados += "<MensagemRetorno><Codigo>" + codErro + "</Codigo><Mensagem>" + vDesc + "</Mensagem></MensagemRetorno>";
                      }
                  }
                }             
                // All messages are gathered into one list, in the order the Erro elements appear
                // in the reply.
                conv = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + dados + "</ListaMensagemRetorno></EnviarLoteRpsResposta>";
              }
          }
          catch
          {
              // Any parse or lookup failure is reported as a single E99 message instead of an
              // exception.
              conv = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_saoluis</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";                
          }
          
          return conv;                 
        }
        
        /// <summary>
        /// Lazy iterator: pieces are produced only while enumerating, an empty string yields none,
        /// and the last piece holds the remainder.
        /// </summary>
        private static IEnumerable<string> ChunksUpto(string str, int maxChunkSize) {
            for (int i = 0; i < str.Length; i += maxChunkSize)
                yield return str.Substring(i, Math.Min(maxChunkSize, str.Length-i));
        }

        /// <summary>
        /// Hashes the text with SHA-1 after encoding it with Encoding.Default, the system's default
        /// code page, and returns the 20-byte digest as Base64.
        /// </summary>
        private string HashSenha(string senha)
        {
            SHA1CryptoServiceProvider oSHA = new SHA1CryptoServiceProvider();
            byte[] cSenha = System.Text.Encoding.Default.GetBytes(senha);
            byte[] HashedSenha = oSHA.ComputeHash(cSenha);
            string RetornarSenha = Convert.ToBase64String(HashedSenha);
            return RetornarSenha;
        }
        
        /// <summary>
        /// Copies the string's UTF-16 code units as raw bytes, two per character, without any text
        /// encoding.
        /// </summary>
        private static byte[] GetBytes(string str)
        {
          byte[] bytes = new byte[str.Length * sizeof(char)];
          System.Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);
          return bytes;
        }

        /// <summary>
        /// Builds ConsultarNfseFaixaResposta from a reply: any Numero element means success and the
        /// CompNfse is built from the reply, otherwise each MensagemRetorno is copied; failures
        /// give an E99 message.
        /// </summary>
        public string ConverteConsultarNfseFaixaRespostaOrig(string respostarpptecnologiaws, BeltaroConsultarNfseEnvio envio)
        {
            string conv = ""; // RESPOSTA CONVERTIDA

            try
            {
                XmlDocument xmlPref = new XmlDocument();
                xmlPref.XmlResolver = null;
                XmlNodeList oQtd = null;                

                xmlPref.LoadXml(respostarpptecnologiaws);
                
                // The presence of any Numero element, at any depth, is taken as the success test.
                oQtd = xmlPref.GetElementsByTagName("Numero", "*");
                
                // Testando se resposta não contem erro
                if (oQtd != null && oQtd.Count > 0)
                {
                    conv = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" + MontaCompNfse(respostarpptecnologiaws, envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item) + "</ConsultarNfseFaixaResposta>";
                }
                else
                {
                  XmlNodeList oErros = xmlPref.GetElementsByTagName("MensagemRetorno", "*");                
                  string dados = "";
                  
                  foreach (XmlNode erros in oErros) 
                  {                            
                    // Each MensagemRetorno is expected to have code, message and correction as its
                    // first three children; a missing child throws and leads to the catch.
                    dados = dados + "<MensagemRetorno><Codigo>" + erros.ChildNodes.Item(0).InnerText + "</Codigo><Mensagem>" + erros.ChildNodes.Item(1).InnerText + "</Mensagem><Correcao>" + erros.ChildNodes.Item(2).InnerText + "</Correcao></MensagemRetorno>";
                  } 
                  conv = "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + dados + "</ListaMensagemRetorno></ConsultarNfseFaixaResposta>";
                }
            }
            catch
            {
                Log.WriteLine("Nota com erro 2: catch");
                conv = "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_rpptecnologiaws</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseFaixaResposta>";                
            }
            
            return conv;
        }
        
        /// <summary>
        /// Converts an RPS query reply into ConsultarLoteRpsResposta, with Situacao 4 and a
        /// CompNfse when no Erro elements are found, otherwise the error list.
        /// </summary>
        public string converteConsultarNfseRpsRespostaOrig(string respPref, BeltaroConsultarNfseRpsEnvio envio)
        {
            string conv = ""; // RESPOSTA CONVERTIDA

            try
            {
                XmlDocument xmlRetorno = new XmlDocument();
                xmlRetorno.XmlResolver = null;
                XmlNodeList oTransacao = xmlRetorno.GetElementsByTagName("transacao", "*");
                XmlNodeList oErros = xmlRetorno.GetElementsByTagName("Erro", "*");                                
                XmlNodeList oCodVerif = xmlRetorno.GetElementsByTagName("CodigoVerificacao", "*");
                XmlNodeList oNumeroNota = xmlRetorno.GetElementsByTagName("NumeroNota", "*");
                XmlNodeList oDataEmissao = xmlRetorno.GetElementsByTagName("DataProcessamento", "*");
                XmlNodeList oNumNotaRps = xmlRetorno.GetElementsByTagName("NumeroRPS", "*");
                XmlNodeList oSerieRps = xmlRetorno.GetElementsByTagName("SerieRPS", "*");
          
                xmlRetorno.LoadXml(respPref);
                
                // On success only the first NumeroNota, CodigoVerificacao, DataProcessamento,
                // NumeroRPS and SerieRPS are used, and the processing date also fills the RPS date
                // and the competence.
                if (oErros.Count == 0)
                {
                    conv = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>4</Situacao><ListaNfse><CompNfse><Nfse versao=\"2.00\"><InfNfse><Numero>" + oNumeroNota[0].InnerText + "</Numero><CodigoVerificacao>" + oCodVerif[0].InnerText + "</CodigoVerificacao><DataEmissao>" + oDataEmissao[0].InnerText + "</DataEmissao><DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>" + oNumNotaRps[0].InnerText + "</Numero><Serie>" + oSerieRps[0].InnerText + "</Serie><Tipo>1</Tipo></IdentificacaoRps><DataEmissao>" + oDataEmissao[0].InnerText + "</DataEmissao> <Status>1</Status></Rps><Competencia>" + oDataEmissao[0].InnerText + "</Competencia><IncentivoFiscal></IncentivoFiscal></InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse></ListaNfse></ConsultarLoteRpsResposta>";
                }
                else
                {
                    string dados = "";
                    // Situacao starts at 3 for an error reply and becomes 2 when any error has
                    // code E92 or E180.
                    string situacao = "3";
                    foreach (XmlNode erros in oErros)
                    {
                        dados = dados + "<MensagemRetorno><Codigo>" + erros.ChildNodes.Item(0).InnerText + "</Codigo><Mensagem>" + erros.ChildNodes.Item(1).InnerText + "</Mensagem></MensagemRetorno>";
                        if(erros.ChildNodes.Item(0).InnerText.Equals("E92") || erros.ChildNodes.Item(0).InnerText.Equals("E180"))
                          situacao = "2";
                    }
                    conv = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>" + situacao + "</Situacao><ListaMensagemRetorno>" + dados + "</ListaMensagemRetorno></ConsultarLoteRpsResposta>";
                }
            }
            catch
            {
                Log.WriteLine("Nota com erro 2: catch");
                conv = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>1</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_saoluis</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";                
            }
            return conv;    
        }        
            
        /// <summary>
        /// Turns the lot query reply into ConsultarLoteRpsResposta; on success it also saves the
        /// built CompNfse twice under DIR_RETORNO, once by series and RPS number and once by NFS-e
        /// number.
        /// </summary>
        public string converteConsultarLoteRpsRespostaOrig(string respPref, BeltaroConsultarLoteRpsEnvio envio, string url)
        {
          string conv = ""; // RESPOSTA CONVERTIDA
          string cnpjPref = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item.Trim();
              
          try
          {
              XmlDocument xmlRetorno = new XmlDocument();
              xmlRetorno.XmlResolver = null;
              XmlNodeList OSucesso = null;
              XmlNodeList oErros = null;
              XmlNodeList ocode = null;
              
              // Rewrites an unclosed Descricao directly before the closing Erro tag so that
              // LoadXml can parse the reply.
              respPref = respPref.Replace("<Descricao></Erro>", "</Descricao></Erro>");
              
              // oPref.loadXML
              xmlRetorno.LoadXml(respPref);
              // <Sucesso>
              OSucesso = xmlRetorno.GetElementsByTagName("Sucesso", "*");
              // Qtd Erros
              oErros = xmlRetorno.GetElementsByTagName("Erros", "*");          
              
              // default no cancelado
              string situacao = "3";

              // A reply without Sucesso throws here and ends in Situacao 1 with E99; a false
              // Sucesso without Erros leaves the result empty.
              if(OSucesso[0].InnerText.Equals("true"))
              {
                  // Pesquisa notas finalizadas
                  string retCompNfse = MontaCompNfse(respPref, envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item);          
                                      
                  // Monta resposta de listagem      
                  conv = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>4</Situacao><ListaNfse>" +
                      retCompNfse + "</ListaNfse></ConsultarLoteRpsResposta>";                                                                    

                  // Grava Retorno da Consulta
                  XmlDocument doc = new XmlDocument();
                  // The built CompNfse is parsed again so its numbers can be read back for the
                  // file names.
                  doc.LoadXml(retCompNfse);
                  
                  XmlNodeList xNF = doc.GetElementsByTagName("Numero", "*");                  
                  XmlNodeList xSE = doc.GetElementsByTagName("Serie", "*");
                  
                  // MontaCompNfse writes the NFS-e Numero before the RPS Numero, so index 0 is the
                  // NFS-e number, index 1 the RPS number and the only Serie is the RPS series.
                  string xNumero = xNF[0].InnerText;
                  string yNumero = xNF[1].InnerText;
                  string xSerie = xSE[0].InnerText;
                  
                  // Name such as "<cnpj>.<serie>.<rps>.xml"; an existing file is overwritten.
                  string NomeArquivo = Path.Combine(DIR_RETORNO, cnpjPref + "." + xSerie + "." + yNumero + ".xml");
                  StreamWriter sw1 = new StreamWriter(NomeArquivo);                  
                  sw1.WriteLine(doc.OuterXml);
                  sw1.Close();
                  
                  // Name such as "<cnpj>.123.xml" keyed by NFS-e number, the one
                  // BeltaroConsultarNfse and retornaCodVerificacao rebuild from the note number.
                  NomeArquivo = Path.Combine(DIR_RETORNO, cnpjPref + "." + xNumero + ".xml");
                  StreamWriter sw2 = new StreamWriter(NomeArquivo);                  
                  sw2.WriteLine(doc.OuterXml);
                  sw2.Close(); 
              }
              else
              {
                  // Without an Erros element the result stays empty.
                  if(oErros != null && oErros.Count > 0)
                  {
                    oErros = xmlRetorno.GetElementsByTagName("Erro", "*");
                    ocode = xmlRetorno.GetElementsByTagName("Codigo", "*");
                    string retorno = "";
                  	
                    foreach (XmlNode erros in oErros)
                    {
                        string codigo;
                        IEnumerable<string> chunks;
                        
                        // When the reply has Codigo elements each Erro's first child is its code
                        // and the second its description; otherwise the code is 99 and the first
                        // child is the description.
                        if(ocode.Count > 0){
                            codigo = erros.ChildNodes.Item(0).InnerText;
                            chunks = ChunksUpto(erros.ChildNodes.Item(1).InnerText, 200);
                        }else{
                            codigo = "99";
                            chunks = ChunksUpto(erros.ChildNodes.Item(0).InnerText, 200);                        
                        }
                        
                        foreach(string vDesc in chunks){
                          retorno = retorno + "<MensagemRetorno><Codigo>" + codigo + "</Codigo><Mensagem>" + vDesc + "</Mensagem></MensagemRetorno>";
                        }
                                             
                        // E92 or E180 on any error turns the situation into 2; otherwise it stays
                        // 3.
                        if(erros.ChildNodes.Item(0).InnerText.Equals("E92") || erros.ChildNodes.Item(0).InnerText.Equals("E180"))
                          situacao = "2";
                    } // for erros
                    conv = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>" + situacao + "</Situacao><ListaMensagemRetorno>" + retorno + "</ListaMensagemRetorno></ConsultarLoteRpsResposta>";  
                  }
              }
          }
          catch
          {
              Log.WriteLine("Nota com erro 2: catch");
              conv = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>1</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_saoluis</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";                
          }
          return conv;              
        }

        /// <summary>
        /// Builds a key like "&lt;cnpj&gt;.rps45" from the RPS number, e.g. "0045" gives "rps45"; a
        /// number that does not fit int gives "xxx" and is logged.
        /// </summary>
        private static string MontaChaveRps(string cnpj, string rps)
        {
            int rpsInt = 0;            
            
            if(int.TryParse(rps, out rpsInt)){
                return cnpj + ".rps" + rpsInt;
            }else{
                Log.WriteLine("ERRO ao converter RPS para int: " + rps);
                return "xxx";                
            }            
        }//fim        

        /// <summary>
        /// Builds a CompNfse from the first NumeroNFe, CodigoVerificacao, NumeroRPS, SerieRPS and
        /// DataEmissaoRPS of a reply, and stores the note number in gsNumeroNota as a side effect;
        /// a missing element throws.
        /// </summary>
        public static string MontaCompNfse(string respPrefeitura, string cnpj)
        {     
          XmlDocument oPref = new XmlDocument();   
          oPref.XmlResolver = null;
          oPref.LoadXml(respPrefeitura);
          
          XmlNodeList oNumNfse = oPref.GetElementsByTagName("NumeroNFe", "*");
          XmlNodeList oCodVer = oPref.GetElementsByTagName("CodigoVerificacao", "*");
          XmlNodeList oNumRps = oPref.GetElementsByTagName("NumeroRPS", "*");
          XmlNodeList oSerieRps = oPref.GetElementsByTagName("SerieRPS", "*");
          XmlNodeList oDataEmissao = oPref.GetElementsByTagName("DataEmissaoRPS", "*");
          String numeroRps = oNumRps[0].InnerText;
          String serieRps = oSerieRps[0].InnerText;
          String dtEmissao = oDataEmissao[0].InnerText;
          string numNfseRetorno= "";     
            
          // Verifica se Id diferente de S
          if(!CarregaParamNumeroNotaPrefeitura(cnpj)){
              // When the configuration flag for this CNPJ is not "s", the number is normalized by
              // retornaNumeroNfse; with "s" it is used exactly as the service sent it.
              numNfseRetorno = retornaNumeroNfse(oNumNfse[0].InnerText);
          }else
              numNfseRetorno =  oNumNfse[0].InnerText;

          // Grava numero nota. 
          gsNumeroNota = numNfseRetorno;
                    
          // The fiscal incentive is always sent as 2.
          string incentivo = "2";
                     
          // Dates shorter than 12 characters get a midnight time, e.g. "2021-11-26" becomes
          // "2021-11-26T00:00:00"; longer values are kept as they are.
          if(dtEmissao.Length<12)
               dtEmissao = dtEmissao +"T00:00:00";
   
          string retCompNfse;
          retCompNfse  = "<CompNfse><Nfse versao=\"2.00\"><InfNfse><Numero>" +  numNfseRetorno + 
                     "</Numero><CodigoVerificacao>"  +  oCodVer[0].InnerText + 
                     "</CodigoVerificacao><DataEmissao>" +  dtEmissao + 
                     "</DataEmissao><DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>" + 
                      numeroRps + "</Numero><Serie>" + serieRps + 
                     "</Serie><Tipo>1</Tipo></IdentificacaoRps><DataEmissao>" + 
                     dtEmissao + "</DataEmissao> <Status>1</Status></Rps><Competencia>" + 
                     dtEmissao + "</Competencia>" ;
          retCompNfse = retCompNfse + "<IncentivoFiscal>" + incentivo +"</IncentivoFiscal>";
          retCompNfse = retCompNfse + "</InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse>";
          return retCompNfse;
        }
        
        /// <summary>
        /// Reads the per-CNPJ flag numeroNotaPrefeitura from the integrator configuration and
        /// returns true only when it is exactly "s".
        /// </summary>
        public static bool CarregaParamNumeroNotaPrefeitura (String cnpj)
        {
            
            XmlDocument oXmlConf   = new XmlDocument();
            XmlNode oNoDetalhe     = null;
            String numeroNotaPrefeitura = "";

            // Loaded from the current directory on every call; a missing or invalid file throws to
            // the caller.
            oXmlConf.Load("integrador_nfse.xml");
                        
            // Skips the document's first node, so the root element is expected to come right after
            // a leading node such as the XML declaration.
            XmlNode oNoRaiz        = oXmlConf.FirstChild.NextSibling;
            foreach (XmlNode oNo in oNoRaiz) 
            {
               oNoDetalhe = oNo.FirstChild;
                // Each entry's first child is compared with the CNPJ, and for a match every
                // following sibling is scanned; a later matching entry overrides an earlier one.
                if (oNoDetalhe.InnerText.Equals(cnpj))
                {
                   oNoDetalhe = oNoDetalhe.NextSibling;
                   while (oNoDetalhe != null) 
                   {     
                      if(oNoDetalhe.LocalName.Equals("numeroNotaPrefeitura"))  numeroNotaPrefeitura = oNoDetalhe.InnerText;
                      oNoDetalhe = oNoDetalhe.NextSibling;
                   }
                }
            }
            // The comparison is case-sensitive, so "S" or "sim" read as false.
            bool bRetorno = (numeroNotaPrefeitura.Equals("s")? true: false);
            return bRetorno;
        }
        
        /// <summary>
        /// Normalizes an NFS-e number by dropping any prefix and leading zeros; an empty string
        /// gives "0".
        /// </summary>
        public static string retornaNumeroNfse(string numeroNfse) {
            int iNumeroNfse = 0;            
            
            // Above 11 characters the first 4 are removed, e.g. "202100000123" becomes "00000123"
            // and then "123"; a remainder longer than int allows throws in int.Parse.
            if(numeroNfse.Trim().Length > 11)
                numeroNfse = long.Parse(numeroNfse.Substring(4)).ToString();                                    
            
            if( numeroNfse != null && numeroNfse != "" )
                iNumeroNfse = int.Parse(numeroNfse);     
                
            return iNumeroNfse.ToString();
        }
        
        /// <summary>
        /// Turns the cancellation reply into CancelarNfseResposta: a NumeroNota means success,
        /// otherwise each Erro becomes a message, with defaults for empty fields and for a reply
        /// without errors.
        /// </summary>
        public string converteCancelarNfseRespostaOrig(string respPref, BeltaroCancelarNfseEnvio envio)
        {
            string conv = ""; // RESPOSTA CONVERTIDA

            try
            {
                XmlDocument xmlPref = new XmlDocument();
                xmlPref.XmlResolver = null;
                XmlNodeList oQtd = null;                

                // oPref.loadXML
                xmlPref.LoadXml(respPref);
                
                // The presence of any NumeroNota element is the success test.
                oQtd = xmlPref.GetElementsByTagName("NumeroNota", "*");
                
                // Testando se resposta não contem erro
                if (oQtd != null && oQtd.Count > 0)
                {
                    // Set here and again inside MontaRetCancelamento to the same first NumeroNota.
                    gsNumeroNota = oQtd[0].InnerText;
                    conv = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n" + MontaRetCancelamento(respPref, envio) + "</CancelarNfseResposta>";                  
                }
                else
                {
                  XmlNodeList oErros = xmlPref.GetElementsByTagName("Erro", "*");                
                  string dados = "";
                  string codigo;
                  string mensagem;
                  string correcao;
                  
                  // Missing children are treated as empty strings, so errors with fewer than three
                  // children do not throw.
                  foreach (XmlNode erros in oErros) 
                  {
                    // Validação necessária em virtude de algumas prefeituras enviarem RESPOSTAS diferentes dependendo da versão 
                    codigo = erros.ChildNodes.Item(0) != null ? erros.ChildNodes.Item(0).InnerText : "";
                    mensagem = erros.ChildNodes.Item(1) != null ? erros.ChildNodes.Item(1).InnerText : "";
                    correcao = erros.ChildNodes.Item(2) != null ? erros.ChildNodes.Item(2).InnerText : "";   
                    // When that unavailability text appears in the code field, a fixed message is
                    // sent in place of the service's code and texts.
                    if(!codigo.Contains("Operacao temporariamente indisponivel via servico")){
                      if(correcao.Equals(""))
                        correcao = "Verficiar Log do integrador para identificar erro.";
                      if(mensagem.Equals(""))
                        mensagem = correcao;                                      
                      if(!codigo.Equals( "L158") && !codigo.Equals("E179"))
                              dados = dados + "<MensagemRetorno><Codigo>" + codigo + "</Codigo><Mensagem>" + mensagem + "</Mensagem><Correcao>" + correcao + "</Correcao></MensagemRetorno>";                            
                      else
                              dados = dados + "<MensagemRetorno><Codigo>" + codigo + "</Codigo><Mensagem>" + mensagem + "</Mensagem><Correcao>" + correcao + "</Correcao></MensagemRetorno>";
                   }else{
                    dados = dados +"<MensagemRetorno><Codigo>99</Codigo><Mensagem>Operacao temporariamente indisponivel via servico. Utilize o STM para essa finalidade.</Mensagem><Correcao>Entre em contato com a prefeitura para verificar a disponibilidade do servico.</Correcao></MensagemRetorno>";
                   }
                  } 
                  // If no error produced a message, the note is reported as not found in the
                  // service's database.
                  if(dados.Equals(""))
                  {
                      dados = "<MensagemRetorno><Codigo>99</Codigo><Mensagem>nota não encontrado na base de dados da prefeitura</Mensagem><Correcao>Realize nova consulta!</Correcao></MensagemRetorno>";
                  }
                  conv = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + dados + "</ListaMensagemRetorno></CancelarNfseResposta>";
                }
            }
            catch
            {
                Log.WriteLine("Nota com erro 2: catch");
                conv = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_saoluis</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></CancelarNfseResposta>";                
            }            
            return conv;
        }
                
        /// <summary>
        /// Builds the RetCancelamento confirmation from the first NumeroNota and
        /// InscricaoMunicipalPrestador of the reply plus the request's CNPJ and municipality code;
        /// a missing element throws to the caller's catch.
        /// </summary>
        public static string MontaRetCancelamento(string respPrefeitura, BeltaroCancelarNfseEnvio envio)
        {          
          XmlDocument oPref = new XmlDocument();   
          oPref.XmlResolver = null;
          oPref.LoadXml(respPrefeitura);  
          
          string cnpj = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;      
          // The confirmation time is today's date at midnight rather than the moment of
          // cancellation.
          string dt = DateTime.Now.ToString("yyyy-MM-dd")+"T00:00:00";
          
          XmlNodeList oNumNfse = oPref.GetElementsByTagName("NumeroNota", "*");
          XmlNodeList ocodMun = oPref.GetElementsByTagName("InscricaoMunicipalPrestador", "*");

          // Also records the note number so the caller archives the cancellation reply.
          gsNumeroNota = oNumNfse[0].InnerText;
          string retMontaRetCancNfse;
          retMontaRetCancNfse = "<RetCancelamento>\n" + 
          
                    "<NfseCancelamento versao=\"2.01\">\n" + 
                    "<Confirmacao>\n" +
                    "<Pedido>\n" + 
                    "<InfPedidoCancelamento>\n" +
                    "<IdentificacaoNfse>\n" +
                    "<Numero>" + oNumNfse[0].InnerText + "</Numero>\n" + 
                    "<CpfCnpj>\n" + 
                    "<Cnpj>" + cnpj + "</Cnpj>\n" +
                    "</CpfCnpj>\n" +  
                    "<InscricaoMunicipal>" + ocodMun[0].InnerText + "</InscricaoMunicipal>\n" + 
                    "<CodigoMunicipio>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio.ToString() + "</CodigoMunicipio>\n" +
                    "</IdentificacaoNfse>\n" + 
                    "<CodigoCancelamento>2</CodigoCancelamento>\n" + 
                    "</InfPedidoCancelamento>\n" + 
                    "</Pedido>\n" +
                    "<DataHora>" + dt +"</DataHora>\n" + 
                    "</Confirmacao>" +
                    "</NfseCancelamento>\n" + 
                    "</RetCancelamento>\n";
                    
           return retMontaRetCancNfse;
        }
        
        /// <summary>
        /// Turns the RPS query reply into ConsultarNfseRpsResposta; when no Erro is found it fills
        /// number, verification code and date from the reply and the RPS identity from the request,
        /// with the remaining fields as fixed literals.
        /// </summary>
        private string converteConsultarNfseRpsRespostaArq(string respPref, BeltaroConsultarNfseRpsEnvio orig, string url)
        {
            string conv = ""; // RESPOSTA CONVERTIDA
            
            try
            {
                XmlDocument oPref = new XmlDocument();
                oPref.XmlResolver = null;
                XmlNodeList oErros = oPref.GetElementsByTagName("Erro", "*");
                XmlNodeList oQtdErros = oPref.GetElementsByTagName("Erros", "*");
                XmlNodeList ocode = null;
                
                // Rewrites an unclosed Descricao before the closing Erro tag so the reply parses.
                respPref = respPref.Replace("<Descricao></Erro>", "</Descricao></Erro>");
                // oPref.loadXML
                oPref.LoadXml(respPref);
                
                // Testando se resposta não contem erro
                if (oErros.Count == 0)
                {
                  
                    // Dados de resposta
                    String numeroNota = oPref.GetElementsByTagName("NumeroNota", "*")[0].InnerText;
                    string codigoVerificacao = oPref.GetElementsByTagName("CodigoVerificacao", "*")[0].InnerText;
                    string dataEmissao = oPref.GetElementsByTagName("DataEmissaoRPS", "*")[0].InnerText;
                    XmlNodeList versao = oPref.GetElementsByTagName("Versao", "*");

                    // The reply's NumeroNota is stored without normalization and later names the
                    // archived file.
                    gsNumeroNota = numeroNota;
                    
                    // Montar retorno
                    conv = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><CompNfse><Nfse versao=\"2.00\"><InfNfse><Numero>" + numeroNota + "</Numero><CodigoVerificacao>" + codigoVerificacao + "</CodigoVerificacao><DataEmissao>" + dataEmissao +
                        "</DataEmissao><ValoresNfse><ValorLiquidoNfse>0.00</ValorLiquidoNfse></ValoresNfse>" +
                        "<EnderecoPrestadorServico></EnderecoPrestadorServico>" +
                        "<OrgaoGerador><CodigoMunicipio>1234567</CodigoMunicipio><Uf>XX</Uf></OrgaoGerador><DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico>" +
                        "<Rps><IdentificacaoRps><Numero>" + orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero +
                        "</Numero><Serie>" + orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie +
                        "</Serie><Tipo>1</Tipo></IdentificacaoRps><DataEmissao>" + dataEmissao +
                        "</DataEmissao> "+
                        "<Status>1</Status></Rps><Competencia>" + dataEmissao + "</Competencia> " +
                        "<Servico><Valores><ValorServicos>0.00</ValorServicos></Valores><IssRetido>1</IssRetido><ItemListaServico>x</ItemListaServico><Discriminacao>x</Discriminacao><CodigoMunicipio>1234567</CodigoMunicipio><ExigibilidadeISS>1</ExigibilidadeISS></Servico>" +
                        "<Prestador></Prestador><OptanteSimplesNacional>1</OptanteSimplesNacional>" +
                        "<IncentivoFiscal>1</IncentivoFiscal></InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse></ConsultarNfseRpsResposta>";
                }
                else
                {
                  oErros = oPref.GetElementsByTagName("Erro", "*");
                  ocode = oPref.GetElementsByTagName("Codigo", "*");
                  string dados = "";
                          
                  foreach (XmlNode erros in oErros) 
                  {
                      // When the reply has Codigo elements, each Erro's first two children are
                      // code and message; otherwise code 99 is used with the first child as
                      // message.
                      if(ocode.Count > 0)
                        dados = dados + "<MensagemRetorno><Codigo>" + erros.ChildNodes.Item(0).InnerText + "</Codigo><Mensagem>" + erros.ChildNodes.Item(1).InnerText + "</Mensagem></MensagemRetorno>";
                      else
                        dados = dados + "<MensagemRetorno><Codigo>99</Codigo><Mensagem>" + erros.ChildNodes.Item(0).InnerText + "</Mensagem></MensagemRetorno>";    
                  } 
                  conv = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + dados + "</ListaMensagemRetorno></ConsultarNfseRpsResposta>";
                }
            }
            catch
            {
                Log.WriteLine("Nota com erro 2: catch");
                conv = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_saoluis</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseRpsResposta>";                
            }
            return conv;
        }
        
        //Traz arquivos da pasta 
        private string[] retornaArquivos(string nomeArquivos)
        {
         // Splits a '|' separated list of names and adds ".xml" to any name without a dot, e.g.
         // "12|13.xml" gives "12.xml" and "13.xml".
         string[] numNFSe;
         char[] pipe = {'|'};
         numNFSe = nomeArquivos.Split(pipe);
         
         // SO PARA TRAFEGAR O LOG
         Log.WriteLine("Numero Arquivos:" + (numNFSe.Length));
         for(int i=0;i<numNFSe.Length;i++){
           if( ! numNFSe[i].Contains(".") )
              numNFSe[i] = numNFSe[i] + ".xml";
             
           Log.WriteLine("ARQUIVO("+(i+1)+"):"+numNFSe[i]);
         }
         
         return numNFSe;
        }
        
        /// <summary>
        /// Finds the verification code in the file the lot query saved under the note number; achou
        /// tells whether the result is a code or a ready error response.
        /// </summary>
        private string retornaCodVerificacao(BeltaroCancelarNfseEnvio envio, out bool achou)
        {
            string retCodVer = "";
            achou = false;
            
            //Traz os arquivos correspondentes a nota informada
            try
            {
                string cnpjPref = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item.Trim();

                Log.WriteLine("Diretorio de Retorno: " + DIR_RETORNO);
                if (!Directory.Exists(DIR_RETORNO)){
                    Directory.CreateDirectory(DIR_RETORNO);   
                }
                
                // Garante que vai encontrar o numero da nota, independente do que for enviado
                String numeroNota = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
                // Same normalization as in BeltaroConsultarNfse: above 9 characters the first 4
                // are dropped and leading zeros removed, so "2021000000123" looks for
                // "<cnpj>.123.xml".
                if( numeroNota.Length > 9 ){
                    numeroNota = numeroNota.Substring(4);
                    numeroNota = int.Parse(numeroNota).ToString();
                }                
                
                // busca o numero e serie em cada arquivo
                string[] vetorArquivos = null; 
                string numeroArquivos = cnpjPref + "." + numeroNota + ".xml";
                vetorArquivos = retornaArquivos(numeroArquivos);
                // With several names the last one decides both the result and achou, since each
                // file overwrites the previous outcome.
                for (int i = 0; i < vetorArquivos.Length; i++)
                {
                   if (!File.Exists(Path.Combine(DIR_RETORNO, vetorArquivos[i])))
                   {
                       Log.WriteLine("Arquivo " + vetorArquivos[i] + ", não encontrado!");
                       retCodVer = "<CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>2</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Arquivo com Código de Verificação " + vetorArquivos[i] + " não encontrado!</Mensagem><Correcao>Informe outro numero!</Correcao></MensagemRetorno></ListaMensagemRetorno></CancelarNfseResposta>";
                   }
                   else
                   {                    
                       Log.WriteLine("Arquivo " + vetorArquivos[i] + ", encontrado com sucesso !");
                       XmlDocument doc = new XmlDocument();
                       doc.Load(Path.Combine(DIR_RETORNO, vetorArquivos[i]));
                       XmlNodeList codVer = doc.GetElementsByTagName("CodigoVerificacao","*");
                       // Takes the first CodigoVerificacao of the saved CompNfse; a file without
                       // one throws and ends in the catch.
                       retCodVer = codVer[0].InnerText;
                       achou = true;
                   }                      
                }
            }
            catch
            {
                Log.WriteLine("Nota com erro 2: catch");
                // Any exception yields a Situacao 1 E99 response while achou stays false, so no
                // cancellation request is sent.
                retCodVer = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>1</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_saoluis</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></CancelarNfseResposta>";            
            }
            return retCodVer;
        }
        
        /// <summary>
        /// Splits a phone into a three-digit area code and an eight-digit number after keeping only
        /// digits; lengths other than 10 or 11, or null, give empty strings.
        /// </summary>
        private void DDDtelefone( string dddTelefone, out string ddd, out string telefone)
        {
          ddd = "";
          telefone = "";          
          if(dddTelefone == null){
            return;
          }          		

          dddTelefone = Funcoes.FunGenericas.SoNumero(dddTelefone);
          
          // Ten digits like "9832123456" give ddd "098" and telefone "32123456".
          if(dddTelefone.Length == 10){
            telefone = dddTelefone.Substring(dddTelefone.Length-8,8);
            ddd = "0" + dddTelefone.Substring(0,2);
          }
          
          // Eleven digits like "09832123456" give ddd "098" and the last eight, "32123456", as
          // telefone.
          if(dddTelefone.Length == 11){
            telefone = dddTelefone.Substring(dddTelefone.Length-8,8);
            ddd = dddTelefone.Substring(0,3);
          }
        }
        
        /// <summary>
        /// Sends xml as the body of an HTTP request with the given method and returns the response
        /// text; an HTTP error with a body returns that body, while other exceptions propagate.
        /// </summary>
        private string Transmite(string url, X509Certificate2 certificado, string operacao, string xml)
        {
            string resp = "";
            try
            {
                HttpWebRequest cliente = (HttpWebRequest)HttpWebRequest.Create(url);
                if (url.ToLower().StartsWith("https") && certificado != null)
                {
                    cliente.ClientCertificates.Add(certificado);
                }

                cliente.Method = operacao;
                cliente.ContentType = "application/xml;charset=UTF-8";
                // UTF8Encoding's GetBytes never writes a byte-order mark, so the body and
                // ContentLength match exactly.
                UTF8Encoding utf8WithoutBom = new System.Text.UTF8Encoding();
                Byte[] bytes = utf8WithoutBom.GetBytes(xml);
                cliente.ContentLength = bytes.Length;
                Stream novoFluxo = cliente.GetRequestStream();
                novoFluxo.Write(bytes, 0, bytes.Length);
                novoFluxo.Close();
                using (HttpWebResponse response = cliente.GetResponse() as HttpWebResponse)
                {
                    if (cliente.HaveResponse && response != null)
                    {
                         using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                         {
                            resp = reader.ReadToEnd();
                         }
                    }
                }
            }
            catch (WebException ex)
            {
                // WebException carries the error response for HTTP status failures, and its body
                // is returned instead of the empty string.
                if (ex.Response != null)
                {
                    using (HttpWebResponse response = (HttpWebResponse) ex.Response)
                    {
                        using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                        {
                            resp = reader.ReadToEnd();
                        }
                    }
                }
            }
            return resp;
        }

        /// <summary>
        /// In-memory table from the "municipios_saoluis.txt" file that maps IBGE codes to SIAFI
        /// codes and names; Carrega has to run before Pesquisa finds any entry.
        /// </summary>
        class Municipio
        {
            public string codIbge;
            public string codSiafi;
            public string uf;
            public string nome;

            /// <summary>
            /// Static cache shared by all callers; it stays null until Carrega succeeds and is
            /// never reloaded afterwards.
            /// </summary>
            private static ArrayList municipios = null;

            /// <summary>
            /// Loads once per process: a second call returns at once, and a missing file throws to
            /// the caller.
            /// </summary>
            public static void Carrega(){
                if(municipios != null) return;
                StreamReader reader = new StreamReader("municipios_saoluis.txt");
                municipios = new ArrayList();
                String linha;
                while ((linha = reader.ReadLine()) != null){
                    String[] campos = linha.Split(';');
                    // Lines with fewer than four ';' separated fields are skipped; fields are
                    // trimmed and state and name are upper-cased.
                    if( campos.Length < 4 )
                      continue;

                    Municipio mun = new Municipio();
                    // Tratamento para tirar os espaços em branco
                    mun.codIbge = campos[0].Trim();
                    mun.codSiafi = campos[1].Trim();
                    mun.uf = campos[2].Trim().ToUpper();
                    mun.nome = campos[3].Trim().ToUpper();
                    municipios.Add(mun) ;
                }
                reader.Close();
            }

            /// <summary>
            /// Returns the SIAFI code for an IBGE code, with São Luís (2111300) answered as "0921"
            /// without a lookup; for duplicate IBGE entries the first one wins.
            /// </summary>
            public static string Pesquisa (int piIbge){
                try{               
                     if(piIbge == 2111300)
                         return "0921";
                
                    foreach(Municipio mun in municipios){
                        if (mun.codIbge == piIbge.ToString()){
                            return mun.codSiafi;
                        }
                    }
                    // An unknown code returns the IBGE number itself as text, which callers then
                    // convert to a number.
                    return piIbge.ToString();
                }catch{
                    Log.WriteLine("ERRO na Pesquisa() de municipios: ibge: " + piIbge );
                    // Reached, for example, when Carrega has not run and the list is still null;
                    // "0" is returned instead of throwing.
                    return "0";
                }
            }
            // SOBRECARGA recebendo variaveis SIAFI e nome de municipos de uma vez.
            public static void Pesquisa (int piIbge, out string MunicipioCodigoSiaf, out string MunicipioDescricaoSiaf){
                // Same lookup returning code and name together; an unknown code keeps the IBGE
                // number with the name "não identificado", and an exception gives code "0".
                try{
                     if(piIbge == 2111300){
                         MunicipioCodigoSiaf = "0921";
                         MunicipioDescricaoSiaf = "São Luís";
                         return;                         
                     }
                         
                    foreach(Municipio mun in municipios){
                        if (mun.codIbge == piIbge.ToString()){
                            MunicipioCodigoSiaf = mun.codSiafi;
                            MunicipioDescricaoSiaf = mun.nome;
                            return;
                        }
                    }
                    MunicipioCodigoSiaf = piIbge.ToString();
                    MunicipioDescricaoSiaf = "não identificado";
                }catch{
                    Log.WriteLine("ERRO na Pesquisa() de municipios: ibge: " + piIbge );
                    MunicipioCodigoSiaf = "0";
                    MunicipioDescricaoSiaf = "não identificado";
                }
            }
        } // fim class
    }
}

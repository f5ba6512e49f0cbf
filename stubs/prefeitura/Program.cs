// Stand-in for the city of São Luís's LoteRps SOAP service (enviar, consultarLote, consultarNFSeRps,
// cancelar), listening on 127.0.0.1 only. It keeps the lots and notes it issued in memory while it
// runs, reads each request by its elements' local names and answers from the request's content.
//   mono prefeitura.exe [porta]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Xml;

namespace prefeitura
{
    public class Program
    {
        public static void Main(string[] args)
        {
            int porta = args.Length > 0 ? int.Parse(args[0]) : 8080;
            new ServicoLoteRps().Inicia(porta);
            Console.WriteLine("Prefeitura (stand-in) em http://127.0.0.1:" + porta + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }

    public class ServicoLoteRps
    {
        private const string NS_SERVICO = "http://localhost:8080/WsNFe2/LoteRps";
        private const string NS_SOAP = "http://schemas.xmlsoap.org/soap/envelope/";

        private class Nota
        {
            public long Lote, NumeroNFe;
            public string Prestador, SerieRPS, NumeroRPS, DataEmissaoRPS, CodigoVerificacao;
            public bool Cancelada;
        }

        private readonly List<Nota> notas = new List<Nota>();
        private readonly HttpListener listener = new HttpListener();
        private long ultimoLote = 0;

        public void Inicia(int porta)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + porta + "/");
            listener.Start();
            new Thread(Atende) { IsBackground = true }.Start();
        }

        private void Atende()
        {
            while (listener.IsListening)
            {
                HttpListenerContext contexto;
                try { contexto = listener.GetContext(); }
                catch (HttpListenerException) { return; }

                XmlDocument envelope = new XmlDocument();
                using (StreamReader leitor = new StreamReader(contexto.Request.InputStream, Encoding.UTF8))
                    envelope.LoadXml(leitor.ReadToEnd());
                XmlElement chamada = (XmlElement)envelope.GetElementsByTagName("Body", NS_SOAP)[0].FirstChild;
                string operacao = chamada.LocalName;
                string resposta = Processa(operacao, Texto(chamada, "mensagemXml"));

                byte[] corpo = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                    "<soapenv:Envelope xmlns:soapenv=\"" + NS_SOAP + "\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"><soapenv:Body>" +
                    "<ns1:" + operacao + "Response soapenv:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\" xmlns:ns1=\"" + NS_SERVICO + "\">" +
                    "<" + operacao + "Return xsi:type=\"xsd:string\">" + SecurityElement.Escape(resposta) + "</" + operacao + "Return>" +
                    "</ns1:" + operacao + "Response></soapenv:Body></soapenv:Envelope>");
                contexto.Response.ContentType = "text/xml; charset=utf-8";
                contexto.Response.ContentLength64 = corpo.Length;
                contexto.Response.OutputStream.Write(corpo, 0, corpo.Length);
                contexto.Response.Close();
            }
        }

        // One request at a time, so the numbering and the notes stay consistent.
        private string Processa(string operacao, string mensagemXml)
        {
            lock (notas)
            {
                try
                {
                    XmlDocument pedido = new XmlDocument();
                    pedido.PreserveWhitespace = true;
                    pedido.LoadXml(mensagemXml);
                    switch (operacao)
                    {
                        case "enviar": return Enviar(pedido);
                        case "consultarLote": return ConsultarLote(pedido);
                        case "consultarNFSeRps": return ConsultarNFSeRps(pedido);
                        case "cancelar": return Cancelar(pedido);
                    }
                    return Erro(operacao, "E99", "Operacao desconhecida: " + operacao);
                }
                catch (Exception e)
                {
                    return Erro(operacao, "E99", "Pedido invalido: " + e.Message);
                }
            }
        }

        private string Enviar(XmlDocument pedido)
        {
            if (!AssinaturaValida(pedido))
                return Erro("enviar", "E01", "Assinatura digital ausente ou invalida");

            List<Nota> novas = new List<Nota>();
            foreach (XmlElement rps in pedido.GetElementsByTagName("RPS", "*"))
            {
                Nota nota = new Nota
                {
                    Prestador = Texto(rps, "InscricaoMunicipalPrestador"),
                    SerieRPS = Texto(rps, "SerieRPS"),
                    NumeroRPS = Texto(rps, "NumeroRPS"),
                    DataEmissaoRPS = Texto(rps, "DataEmissaoRPS")
                };
                if (notas.Exists(n => MesmoRps(n, nota)) || novas.Exists(n => MesmoRps(n, nota)))
                    return Erro("enviar", "E10", "RPS " + nota.SerieRPS + " " + nota.NumeroRPS + " do prestador " + nota.Prestador + " ja emitido");
                novas.Add(nota);
            }

            long lote = ++ultimoLote;
            StringBuilder chaves = new StringBuilder();
            foreach (Nota nota in novas)
            {
                nota.Lote = lote;
                nota.NumeroNFe = notas.Count + 1;
                nota.CodigoVerificacao = CodigoVerificacao(nota);
                notas.Add(nota);
                chaves.Append("<ChaveNFSeRPS><ChaveNFe>" + El("NumeroNFe", nota.NumeroNFe.ToString()) + El("CodigoVerificacao", nota.CodigoVerificacao) +
                    "</ChaveNFe><ChaveRPS>" + El("SerieRPS", nota.SerieRPS) + El("NumeroRPS", nota.NumeroRPS) + "</ChaveRPS></ChaveNFSeRPS>");
            }
            return Sucesso("enviar", El("NumeroLote", lote.ToString()) + El("DataEnvioLote", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss")), "<ChavesNFSeRPS>" + chaves + "</ChavesNFSeRPS>");
        }

        private string ConsultarLote(XmlDocument pedido)
        {
            string numeroLote = Texto(pedido.DocumentElement, "NumeroLote");
            List<Nota> doLote = notas.FindAll(n => n.Lote.ToString() == numeroLote);
            if (doLote.Count == 0)
                return Erro("consultarLote", "E30", "Lote " + numeroLote + " inexistente");

            StringBuilder lista = new StringBuilder();
            foreach (Nota nota in doLote)
                lista.Append("<ConsultaNFSe>" + El("InscricaoPrestador", nota.Prestador) + El("NumeroNFe", nota.NumeroNFe.ToString()) + El("CodigoVerificacao", nota.CodigoVerificacao) +
                    El("SerieRPS", nota.SerieRPS) + El("NumeroRPS", nota.NumeroRPS) + El("DataEmissaoRPS", nota.DataEmissaoRPS) + "</ConsultaNFSe>");
            return Sucesso("consultarLote", El("NumeroLote", numeroLote), "<ListaNFSe>" + lista + "</ListaNFSe>");
        }

        private string ConsultarNFSeRps(XmlDocument pedido)
        {
            string prestador = Texto(pedido.DocumentElement, "InscricaoMunicipalPrestador");
            string numeroRps = Texto(pedido.DocumentElement, "NumeroRPS");
            Nota nota = notas.Find(n => n.Prestador == prestador && n.NumeroRPS == numeroRps);
            if (nota == null)
                return Erro("consultarNFSeRps", "E40", "Nenhuma NFS-e para o RPS " + numeroRps + " do prestador " + prestador);

            return Sucesso("consultarNFSeRps", "", "<NotasConsultadas><Nota>" + El("NumeroNota", nota.NumeroNFe.ToString()) + El("CodigoVerificacao", nota.CodigoVerificacao) +
                El("DataEmissaoRPS", nota.DataEmissaoRPS) + "</Nota></NotasConsultadas>");
        }

        private string Cancelar(XmlDocument pedido)
        {
            if (!AssinaturaValida(pedido))
                return Erro("cancelar", "E01", "Assinatura digital ausente ou invalida");

            List<Nota> canceladas = new List<Nota>();
            foreach (XmlElement item in pedido.GetElementsByTagName("Nota", "*"))
            {
                string numero = Texto(item, "NumeroNota"), prestador = Texto(item, "InscricaoMunicipalPrestador"), codigo = Texto(item, "CodigoVerificacao");
                Nota nota = notas.Find(n => n.NumeroNFe.ToString() == numero && n.Prestador == prestador && n.CodigoVerificacao == codigo && !n.Cancelada);
                if (nota == null)
                    return Erro("cancelar", "E50", "Nota " + numero + " do prestador " + prestador + " inexistente, ja cancelada ou com codigo de verificacao divergente");
                canceladas.Add(nota);
            }

            StringBuilder lista = new StringBuilder();
            foreach (Nota nota in canceladas)
            {
                nota.Cancelada = true;
                lista.Append("<Nota>" + El("InscricaoMunicipalPrestador", nota.Prestador) + El("NumeroNota", nota.NumeroNFe.ToString()) + "</Nota>");
            }
            return Sucesso("cancelar", "", "<NotasCanceladas>" + lista + "</NotasCanceladas>");
        }

        // The signature must verify against the certificate carried in its KeyInfo.
        private static bool AssinaturaValida(XmlDocument pedido)
        {
            XmlNodeList assinaturas = pedido.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
            if (assinaturas.Count == 0)
                return false;
            SignedXml assinado = new SignedXmlPrefeitura(pedido);
            try
            {
                assinado.LoadXml((XmlElement)assinaturas[0]);
                return assinado.CheckSignature();
            }
            catch (CryptographicException)
            {
                return false;
            }
        }

        // A reference "#Id" names the first element, in document order, whose Id attribute has that
        // value (the cancel gives its Lote and its Nota one Id).
        private class SignedXmlPrefeitura : SignedXml
        {
            public SignedXmlPrefeitura(XmlDocument doc) : base(doc) { }

            public override XmlElement GetIdElement(XmlDocument document, string idValue)
            {
                foreach (XmlElement elemento in document.GetElementsByTagName("*"))
                    if (elemento.GetAttribute("Id") == idValue)
                        return elemento;
                return null;
            }
        }

        private static bool MesmoRps(Nota a, Nota b)
        {
            return a.Prestador == b.Prestador && a.SerieRPS == b.SerieRPS && a.NumeroRPS == b.NumeroRPS;
        }

        private static string CodigoVerificacao(Nota nota)
        {
            byte[] hash = SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(nota.NumeroNFe + "|" + nota.Prestador + "|" + nota.SerieRPS + "|" + nota.NumeroRPS + "|" + nota.DataEmissaoRPS));
            return BitConverter.ToString(hash, 0, 4).Replace("-", "");
        }

        private static string Texto(XmlNode no, string nome)
        {
            XmlNodeList achados = ((XmlElement)no).GetElementsByTagName(nome, "*");
            return achados.Count > 0 ? achados[0].InnerText : null;
        }

        private static string El(string nome, string valor)
        {
            return "<" + nome + ">" + SecurityElement.Escape(valor) + "</" + nome + ">";
        }

        private static string Sucesso(string operacao, string cabecalho, string corpo)
        {
            return Retorno(operacao, "<Cabecalho><Sucesso>true</Sucesso>" + cabecalho + "</Cabecalho>" + corpo);
        }

        private static string Erro(string operacao, string codigo, string descricao)
        {
            return Retorno(operacao, "<Cabecalho><Sucesso>false</Sucesso></Cabecalho><Erros><Erro>" + El("Codigo", codigo) + El("Descricao", descricao) + "</Erro></Erros>");
        }

        private static string Retorno(string operacao, string conteudo)
        {
            return "<ns1:Retorno" + operacao + " xmlns:ns1=\"http://localhost:8080/WsNFe2/lote\">" + conteudo + "</ns1:Retorno" + operacao + ">";
        }
    }
}

// O papel do integrador: cria o plug-in de São Luís como IPluginSolucao, le o pedido, chama a
// operacao e imprime a resposta. Roda na pasta de saida, onde estao os arquivos do plug-in.
//   mono example.exe <operacao> [pedido.xml] [url] [certificado.pfx senha]
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;

class Program
{
    static int Main(string[] args)
    {
        // The plug-in is reached only through IPluginSolucao, and each call reports its result by
        // filling resposta through ref.
        IPluginSolucao plugin = new plugins.plugin_saoluis();
        string resposta = "";

        // The argument versao alone needs no request file, URL or certificate; the program prints
        // the version and both URLs and exits with 0.
        if (args.Length == 1 && args[0] == "versao")
        {
            string versao = "", producao = "", homologacao = "";
            plugin.Versao(ref versao);
            plugin.RetornaURLs(ref producao, ref homologacao);
            Console.WriteLine("Versao: " + versao);
            Console.WriteLine("Producao: " + producao);
            Console.WriteLine("Homologacao: " + homologacao);
            return 0;
        }
        // Every other operation needs an operation name, a request file and a URL, so fewer
        // arguments print the usage and exit with 1.
        if (args.Length < 3)
        {
            Console.Error.WriteLine("uso: example.exe versao | <enviar|enviarsincrono|consultarlote|consultarnfserps|consultarnfse|cancelar> pedido.xml url [certificado.pfx senha]");
            return 1;
        }

        string url = args[2];
        // The certificate loads only when there are five or more arguments, the .pfx path and then
        // its password; otherwise null goes to the plug-in.
        X509Certificate2 certificado = args.Length >= 5 ? new X509Certificate2(args[3], args[4]) : null;
        switch (args[0])
        {
            case "enviar": plugin.BeltaroEnviarLoteRps(Le<BeltaroEnviarLoteRpsEnvio>(args[1]), url, certificado, ref resposta); break;
            // The synchronous send is given 1 for tentativas and 0 for intervalo.
            case "enviarsincrono": plugin.BeltaroEnviarLoteRpsSincrono(Le<BeltaroEnviarLoteRpsEnvio>(args[1]), url, certificado, 1, 0, ref resposta); break;
            case "consultarlote": plugin.BeltaroConsultarLoteRps(Le<BeltaroConsultarLoteRpsEnvio>(args[1]), url, certificado, ref resposta); break;
            case "consultarnfserps": plugin.BeltaroConsultarNfseRps(Le<BeltaroConsultarNfseRpsEnvio>(args[1]), url, certificado, ref resposta); break;
            case "consultarnfse": plugin.BeltaroConsultarNfse(Le<BeltaroConsultarNfseEnvio>(args[1]), url, certificado, ref resposta); break;
            case "cancelar": plugin.BeltaroCancelarNfse(Le<BeltaroCancelarNfseEnvio>(args[1]), url, certificado, ref resposta); break;
            default:
                Console.Error.WriteLine("operacao desconhecida: " + args[0]);
                return 1;
        }
        // This is reached only for a known operation, and it prints "" if the plug-in left
        // resposta unchanged.
        Console.WriteLine(resposta);
        return 0;
    }

    /// <summary>
    /// The file is deserialized as T with XmlSerializer, so its element names must match the
    /// members of T; a missing file or malformed XML throws and ends the program.
    /// </summary>
    static T Le<T>(string arquivo)
    {
        using (FileStream pedido = File.OpenRead(arquivo))
            return (T)new XmlSerializer(typeof(T)).Deserialize(pedido);
    }
}

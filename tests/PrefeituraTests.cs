/*
 * Runs each plug-in operation end to end against a local municipal service that is started once
 * for the test class. The Prefeitura fixture clears the lotes and transferencia folders, picks a
 * free loopback port and starts the service there. PrefeituraTests receives its Url and sends
 * every request through IPluginSolucao, with or without the test certificate. Because all tests in
 * the class share the service and folders, each test uses its own RPS numbers. Tests that need an
 * issued note first send a batch and query it.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using nfsecomum;
using plugins;
using Xunit;

// A prefeitura (stand-in) numa porta livre de 127.0.0.1, enquanto os testes da classe rodam, e as
// pastas que o plug-in e o integrador escrevem, vazias.
public class Prefeitura
{
    /// <summary>
    /// Base address with a trailing slash, passed as the endpoint to every plug-in call.
    /// </summary>
    public readonly string Url;

    public Prefeitura()
    {
        // Cleared before the service starts, so the file checks only see what this run writes.
        foreach (string pasta in new[] { "lotes", "transferencia" })
            if (Directory.Exists(pasta))
                Directory.Delete(pasta, true);
        // Binding port 0 lets the system choose a free port. The listener is stopped at once so
        // the service can bind that same port.
        TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
        livre.Start();
        int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
        livre.Stop();
        // The service keeps running after the constructor returns; the created instance is not
        // stored.
        new prefeitura.ServicoLoteRps().Inicia(porta);
        Url = "http://127.0.0.1:" + porta + "/";
    }
}

// Cada operacao do plug-in, como o integrador a chama, contra a prefeitura; cada teste usa os seus
// proprios numeros de RPS.
public class PrefeituraTests : IClassFixture<Prefeitura>
{
    private readonly IPluginSolucao plugin = new plugin_saoluis();
    /// <summary>
    /// Loaded with its password from the test output folder. Sends and cancellations use it;
    /// queries pass null.
    /// </summary>
    private readonly X509Certificate2 certificado = new X509Certificate2("certificado-teste.pfx", "teste123");
    private readonly string url;

    public PrefeituraTests(Prefeitura prefeitura)
    {
        // xUnit hands the same Prefeitura instance to every test in this class.
        url = prefeitura.Url;
    }

    private string Envia(int primeiroRps, X509Certificate2 cert)
    {
        string resposta = "";
        // cert may be null, which is how the refusal test sends an unsigned batch.
        plugin.BeltaroEnviarLoteRps(Pedidos.Lote(primeiroRps), url, cert, ref resposta);
        return resposta;
    }

    private string ConsultaLote(string protocolo)
    {
        string resposta = "";
        plugin.BeltaroConsultarLoteRps(Pedidos.ConsultaLote(protocolo), url, null, ref resposta);
        return resposta;
    }

    private string Cancela(string numero)
    {
        string resposta = "";
        plugin.BeltaroCancelarNfse(Pedidos.Cancelamento(numero), url, certificado, ref resposta);
        return resposta;
    }

    private static string Valor(string xml, string elemento)
    {
        // Returns the text of the first matching element written without attributes. An absent
        // element gives an empty string, because a failed match's group value is empty.
        return Regex.Match(xml, "<" + elemento + ">([^<]*)</" + elemento + ">").Groups[1].Value;
    }

    // Envia um lote e consulta-o, o que guarda as notas em lotes/; devolve o numero da primeira nota.
    private string NotaEmitida(int primeiroRps)
    {
        // Each reply feeds the next call; if an element is missing, the chain goes on with an
        // empty string.
        return Valor(ConsultaLote(Valor(Envia(primeiroRps, certificado), "Protocolo")), "Numero");
    }

    [Fact]
    public void EnviarLoteRps_de_dois_RPS()
    {
        // The backreference \1 requires Protocolo to equal NumeroLote.
        Assert.Matches("^<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><NumeroLote>(\\d+)</NumeroLote><DataRecebimento>[-0-9T:]+</DataRecebimento><Protocolo>\\1</Protocolo></EnviarLoteRpsResposta>$", Envia(101, certificado));
    }

    [Fact]
    public void EnviarLoteRps_sem_certificado_recusado_pela_prefeitura()
    {
        // Without a certificate, the service's E01 comes back wrapped in an ABRASF
        // EnviarLoteRpsResposta.
        Assert.Equal("<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E01</Codigo><Mensagem>Assinatura digital ausente ou invalida</Mensagem></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>", Envia(151, null));
    }

    [Fact]
    public void ConsultarLoteRps_converte_e_guarda_a_nota()
    {
        // Sends RPS 201 and 202, then queries with the returned protocol.
        string resposta = ConsultaLote(Valor(Envia(201, certificado), "Protocolo"));

        Assert.Contains("<Situacao>4</Situacao><ListaNfse><CompNfse>", resposta);
        // The reply carries series NF instead of the A that was sent, and the saved RPS file name
        // uses NF as well.
        Assert.Matches("<IdentificacaoRps><Numero>201</Numero><Serie>NF</Serie>", resposta);
        Assert.Matches("<CodigoVerificacao>[0-9A-F]{8}</CodigoVerificacao>", resposta);
        // Valor takes the first Numero in the reply as the note number that names the files
        // checked below.
        string numero = Valor(resposta, "Numero");
        Assert.True(File.Exists(Path.Combine("lotes", Pedidos.CNPJ + ".NF.201.xml")));
        Assert.True(File.Exists(Path.Combine("lotes", Pedidos.CNPJ + "." + numero + ".xml")));
        Assert.True(File.Exists(Path.Combine("transferencia", Pedidos.CNPJ + "." + numero + ".consulta.xml")));
    }

    [Fact]
    public void ConsultarLoteRps_de_lote_inexistente()
    {
        Assert.Equal("<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>3</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E30</Codigo><Mensagem>Lote 999999 inexistente</Mensagem></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>", ConsultaLote("999999"));
    }

    [Fact]
    public void ConsultarNfseRps()
    {
        // No batch query is made here; the note is expected to be found by RPS 301 right after the
        // send.
        Envia(301, certificado);
        string resposta = "";
        plugin.BeltaroConsultarNfseRps(Pedidos.ConsultaNfseRps(301), url, null, ref resposta);

        Assert.StartsWith("<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><CompNfse><Nfse versao=\"2.00\"><InfNfse><Numero>", resposta);
        // The issue time of the first RPS from Pedidos comes back unchanged.
        Assert.Contains("<DataEmissao>2026-12-13T10:00:00</DataEmissao>", resposta);
        Assert.Contains("<IdentificacaoRps><Numero>301</Numero><Serie>A</Serie>", resposta);
        Assert.Matches("<CodigoVerificacao>[0-9A-F]{8}</CodigoVerificacao>", resposta);
    }

    [Fact]
    public void ConsultarNfse_da_nota_guardada_ou_E99()
    {
        // Issues a note from RPS 401 first; 987654 is expected to be unknown and to yield E99.
        string numero = NotaEmitida(401);
        string resposta = "", inexistente = "";
        plugin.BeltaroConsultarNfse(Pedidos.ConsultaNfse(numero), url, null, ref resposta);
        plugin.BeltaroConsultarNfse(Pedidos.ConsultaNfse("987654"), url, null, ref inexistente);

        // The expected text has newline characters between the opening elements.
        Assert.Contains("<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n<ListaNfse>\n<CompNfse><Nfse versao=\"2.00\"><InfNfse><Numero>" + numero + "</Numero>", resposta);
        Assert.Contains("<Codigo>E99</Codigo><Mensagem>Numero de nota informado inexistente!</Mensagem>", inexistente);
    }

    [Fact]
    public void CancelarNfse_e_segundo_cancelamento_recusado()
    {
        // RPS 501 keeps this note separate from the notes of the other tests.
        string numero = NotaEmitida(501);

        string resposta = Cancela(numero);
        Assert.Contains("<RetCancelamento>", resposta);
        Assert.Contains("<Numero>" + numero + "</Numero>", resposta);
        Assert.Contains("<InscricaoMunicipal>" + Pedidos.INSCRICAO + "</InscricaoMunicipal>", resposta);

        // Cancelling the same number a second time is expected to fail with E50, naming the
        // registration from Pedidos.
        Assert.Contains("<Codigo>E50</Codigo><Mensagem>Nota " + numero + " do prestador 12345 inexistente, ja cancelada", Cancela(numero));
    }
}

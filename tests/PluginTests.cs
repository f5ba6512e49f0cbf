/*
 * Checks the plug-in without a server: its version and endpoints, the reply to the unimplemented
 * synchronous send, the conversion of the test batch into the municipal send format, and the
 * conversion of municipal error replies into ABRASF messages. Conversion tests call methods
 * directly on a new plugin_saoluis with Pedidos objects or literal XML, and compare the result
 * field by field or as text. Worked values in the assertions come from the amounts Pedidos.Lote
 * sets on each RPS.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using nfsecomum;
using nfsetipos;
using plugins;
using Xunit;

// O plug-in como o integrador o tem (IPluginSolucao), e as regras de conversao em que o envio e as
// respostas da prefeitura se apoiam.
public class PluginTests
{
    /// <summary>
    /// Typed as IPluginSolucao so these calls go through the interface the integrator uses; the
    /// conversion tests build plugin_saoluis directly to reach its own methods.
    /// </summary>
    private readonly IPluginSolucao plugin = new plugin_saoluis();

    [Fact]
    public void Versao_e_URLs_da_prefeitura()
    {
        string versao = "", producao = "", homologacao = "";
        // Both methods return their results through ref strings, which therefore start empty.
        plugin.Versao(ref versao);
        plugin.RetornaURLs(ref producao, ref homologacao);

        Assert.Equal("8", versao);
        Assert.Equal("http://sistemas.semfaz.saoluis.ma.gov.br/WsNFe2/LoteRps", producao);
        Assert.Equal("http://homo.stm.semfaz.saoluis.ma.gov.br/WsNFe2/LoteRps", homologacao);
    }

    [Fact]
    public void EnviarLoteRpsSincrono_nao_implementado()
    {
        string resposta = "";
        // Loopback port 1 and a null certificate are passed; the assertion only checks that the
        // reply reports E999 for this operation.
        plugin.BeltaroEnviarLoteRpsSincrono(Pedidos.Lote(1), "http://127.0.0.1:1/", null, 1, 1, ref resposta);

        Assert.Contains("<ListaMensagemRetorno><MensagemRetorno><Codigo>E999</Codigo><Mensagem>Operacao EnviarLoteRpsSincrono nao implementada", resposta);
    }

    [Fact]
    public void Conversao_do_lote_de_dois_RPS()
    {
        // Lote(1) gives RPS numbers 1 and 2.
        nfse_saoluis_envio.ReqEnvioLoteRPS lote = new plugin_saoluis().ConverteEnviarLoteRpsEnvio(Pedidos.Lote(1));
        nfse_saoluis_envio.tpRPS rps1 = lote.Lote.RPS[0], rps2 = lote.Lote.RPS[1];

        // Totais do cabecalho: servicos menos descontos, e deducoes
        Assert.Equal("TOKEN-11222333000181", lote.Cabecalho.TokenEnvio);
        Assert.Equal(921u, lote.Cabecalho.CodCidade);
        // 290 = (100 - 10) + (200 - 0): services net of discounts over both RPS. The deductions of
        // 5 come only from the second RPS.
        Assert.Equal(290m, lote.Cabecalho.ValorTotalServicos);
        Assert.Equal(5m, lote.Cabecalho.ValorTotalDeducoes);

        // Aliquotas sobre o valor liquido do RPS, em quatro casas; ISS retido
        Assert.Equal(0.0072m, rps1.AliquotaPIS);
        // 0.65 / 90 = 0.00722 and 3 / 90 = 0.03333, each rounded to four places. No IR value was
        // set, so its rate is 0.
        Assert.Equal(0.0333m, rps1.AliquotaCOFINS);
        Assert.Equal(0m, rps1.AliquotaIR);
        // The first RPS has no withholding (A); the second sets IssRetido = 1 (R).
        Assert.Equal(nfse_saoluis_envio.tpTipoRecolhimento.A, rps1.TipoRecolhimento);
        Assert.Equal(nfse_saoluis_envio.tpTipoRecolhimento.R, rps2.TipoRecolhimento);

        // Telefones: 10 digitos dao DDD com zero, 11 digitos os tres primeiros e os oito ultimos
        Assert.Equal("098", rps1.DDDPrestador);
        // "(98) 3232-1234" reduces to 9832321234, ten digits: DDD 98 padded to 098, number
        // 32321234. "(98) 98765-4321" reduces to 98987654321, eleven digits: first three 989, last
        // eight 87654321.
        Assert.Equal("32321234", rps1.TelefonePrestador);
        Assert.Equal("989", rps1.DDDTomador);
        Assert.Equal("87654321", rps1.TelefoneTomador);
        // With no taker on the second RPS, no taker DDD is produced.
        Assert.Null(rps2.DDDTomador);

        // Item com desconto vai com quantidade 1 pelo valor liquido; sem desconto, como veio
        Assert.Equal(new[] { 1m, 90m, 90m }, new[] { rps1.Itens[0].Quantidade, rps1.Itens[0].ValorUnitario, rps1.Itens[0].ValorTotal });
        // The first item was 2 x 50 = 100 less 10 of discount, so it collapses to 1 x 90. The
        // entry read at index 1 of the second RPS's items keeps 4 x 50 = 200.
        Assert.Equal(new[] { 4m, 50m, 200m }, new[] { rps2.Itens[1].Quantidade, rps2.Itens[1].ValorUnitario, rps2.Itens[1].ValorTotal });

        // Assinatura: SHA-1 em Base64 da cadeia de campos de largura fixa, em bytes UTF-16, com os
        // valores do proprio RPS (o segundo: 200 menos 5 de deducoes), nao os totais do lote
        Func<string, byte[]> assinatura = cadeia => Encoding.Unicode.GetBytes(Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.Default.GetBytes(cadeia))));
        // Fields: registration padded to 11, series to 5, RPS number to 12, issue date as
        // yyyyMMdd, "T", a blank, "N", the withholding flag N, the net 90.00 as 9000 in 15 digits,
        // a zero 15-digit amount, a 10-digit service code, then the taker document padded to 14.
        Assert.Equal(assinatura("00000012345" + "A    " + "000000000001" + "20261213" + "T" + " " + "N" + "N" + "000000000009000" + "000000000000000" + "0000000107" + "00012345678909"), rps1.Assinatura);
        // Second RPS: net 200 - 5 = 195.00 as 19500, deductions 5.00 as 500, withholding S, and
        // fourteen zeros for the missing taker.
        Assert.Equal(assinatura("00000012345" + "A    " + "000000000002" + "20261213" + "T" + " " + "N" + "S" + "000000000019500" + "000000000000500" + "0000000107" + "00000000000000"), rps2.Assinatura);
    }

    /// <summary>
    /// Each row sets ExigibilidadeISS and the service municipality on the first RPS and expects the
    /// Tributacao and Operacao letters. Exigibility 4 is tried twice: with 2111300 it gives T, with
    /// 2111201 it gives E.
    /// </summary>
    [Theory]
    [InlineData(1, 2111300, "T", "A")]
    [InlineData(2, 2111300, "E", "A")]
    [InlineData(3, 2111300, "C", "C")]
    [InlineData(4, 2111300, "T", "A")]
    [InlineData(4, 2111201, "E", "A")]
    [InlineData(5, 2111300, "F", "C")]
    [InlineData(6, 2111300, "K", "A")]
    [InlineData(7, 2111300, "K", "A")]
    public void Tributacao_pela_ExigibilidadeISS(int exigibilidade, int municipioServico, string tributacao, string operacao)
    {
        BeltaroEnviarLoteRpsEnvio envio = Pedidos.Lote(1);
        // Only the first RPS changes, because Pedidos builds separate Servico objects for each
        // RPS.
        envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.ExigibilidadeISS = exigibilidade;
        envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.CodigoMunicipio = municipioServico;

        nfse_saoluis_envio.tpRPS rps = new plugin_saoluis().ConverteEnviarLoteRpsEnvio(envio).Lote.RPS[0];

        Assert.Equal(tributacao, rps.Tributacao.ToString());
        Assert.Equal(operacao, rps.Operacao.ToString());
    }

    /// <summary>
    /// E92 and E180 map to Situacao 2 and E10 to 3. The 203-character description is split into a
    /// 200-character message and a second one holding "fim", both under the same code.
    /// </summary>
    [Theory]
    [InlineData("E92", "2")]
    [InlineData("E180", "2")]
    [InlineData("E10", "3")]
    public void Erros_da_consulta_de_lote(string codigo, string situacao)
    {
        // Only the provider CNPJ is filled in for this conversion.
        BeltaroConsultarLoteRpsEnvio envio = new BeltaroConsultarLoteRpsEnvio { ConsultarLoteRpsEnvio = new ConsultarLoteRpsEnvio { Prestador = new tcIdentificacaoPrestador { CpfCnpj = new tcCpfCnpj { Item = Pedidos.CNPJ } } } };
        string longa = new string('x', 200) + "fim";

        string resposta = new plugin_saoluis().converteConsultarLoteRpsRespostaOrig("<RetornoConsultaLote><Cabecalho><Sucesso>false</Sucesso></Cabecalho><Erros><Erro><Codigo>" + codigo + "</Codigo><Descricao>" + longa + "</Descricao></Erro></Erros></RetornoConsultaLote>", envio, "");

        Assert.Equal("<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>" + situacao + "</Situacao><ListaMensagemRetorno>" +
            "<MensagemRetorno><Codigo>" + codigo + "</Codigo><Mensagem>" + new string('x', 200) + "</Mensagem></MensagemRetorno>" +
            "<MensagemRetorno><Codigo>" + codigo + "</Codigo><Mensagem>fim</Mensagem></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>", resposta);
    }

    [Fact]
    public void Erros_do_cancelamento()
    {
        plugin_saoluis p = new plugin_saoluis();

        // An Erro with Codigo and Descricao keeps both and gets the fixed Correcao text.
        Assert.Contains("<MensagemRetorno><Codigo>E45</Codigo><Mensagem>Nota ja cancelada</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno>",
            p.converteCancelarNfseRespostaOrig("<Retorno><Cabecalho><Sucesso>false</Sucesso></Cabecalho><Erros><Erro><Codigo>E45</Codigo><Descricao>Nota ja cancelada</Descricao></Erro></Erros></Retorno>", null));
        // An Erro that holds only text becomes code 99, with guidance appended to that text.
        Assert.Contains("<Codigo>99</Codigo><Mensagem>Operacao temporariamente indisponivel via servico. Utilize o STM",
            p.converteCancelarNfseRespostaOrig("<Retorno><Erros><Erro>Operacao temporariamente indisponivel via servico</Erro></Erros></Retorno>", null));
        // Sucesso false with no Erros at all becomes code 99 with a note-not-found message.
        Assert.Contains("<Codigo>99</Codigo><Mensagem>nota não encontrado na base de dados da prefeitura</Mensagem>",
            p.converteCancelarNfseRespostaOrig("<Retorno><Cabecalho><Sucesso>false</Sucesso></Cabecalho></Retorno>", null));
    }
}

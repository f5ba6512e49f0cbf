/*
 * Builds the plug-in input objects the tests send: a batch of two RPS, plus the batch query, the
 * NFS-e-by-RPS query, the NFS-e range query and the cancellation request. Every request shares one
 * provider identity built from CNPJ and INSCRICAO. Each helper returns new objects on every call,
 * so a test can change one request without affecting another. Batch ids, RPS ids and RPS numbers
 * come from the caller's integer, which lets each test keep its own numbers.
 */
using System;
using nfsetipos;

// Pedidos do integrador montados para os testes, do prestador de integrador_nfse.xml: um lote de
// dois RPS, o primeiro com tomador e item com desconto, o segundo sem tomador; as consultas e o
// cancelamento.
static class Pedidos
{
    /// <summary>
    /// Tests reuse this value to build expected file names in lotes/ and transferencia/.
    /// </summary>
    public const string CNPJ = "11222333000181";
    /// <summary>
    /// Comes back as is in the cancellation reply and, zero-padded to eleven digits, opens the
    /// signature strings checked in PluginTests.
    /// </summary>
    public const string INSCRICAO = "12345";

    static tcIdentificacaoPrestador Prestador()
    {
        return new tcIdentificacaoPrestador { CpfCnpj = new tcCpfCnpj { Item = CNPJ }, InscricaoMunicipal = INSCRICAO };
    }

    static tcIdentificacaoRps IdentificacaoRps(string numero)
    {
        // Series "A" appears in the signature chains padded to five characters, as "A    ".
        return new tcIdentificacaoRps { Numero = numero, Serie = "A", Tipo = 1 };
    }

    /// <summary>
    /// Each call creates a new Valores object, so later edits to one RPS's PIS, COFINS or
    /// deductions do not reach the other RPS or the service complements.
    /// </summary>
    static tcDadosServico Servico(decimal valor, decimal desconto, int exigibilidade)
    {
        return new tcDadosServico
        {
            Valores = new tcValoresDeclaracaoServico { ValorServicos = valor, DescontoIncondicionado = desconto },
            ItemListaServico = "0107",
            CodigoTributacaoMunicipio = "107",
            Discriminacao = "Suporte tecnico",
            CodigoMunicipio = 2111300,
            ExigibilidadeISS = exigibilidade
        };
    }

    public static BeltaroEnviarLoteRpsEnvio Lote(int primeiroRps)
    {
        // First RPS: 100 gross with 10 of unconditional discount (net 90). It has a taker with an
        // eleven-digit document and an eleven-digit mobile phone.
        tcInfDeclaracaoPrestacaoServico rps1 = new tcInfDeclaracaoPrestacaoServico
        {
            Rps = new tcInfRps { Id = "rps" + primeiroRps, IdentificacaoRps = IdentificacaoRps(primeiroRps.ToString()), DataEmissao = new DateTime(2026, 12, 13, 10, 0, 0) },
            Servico = Servico(100m, 10m, 1),
            Tomador = new tcDadosTomador
            {
                IdentificacaoTomador = new tcIdentificacaoTomador { CpfCnpj = new tcCpfCnpj { Item = "12345678909" } },
                RazaoSocial = "Fulano de Tal",
                Endereco = new tcEndereco { Endereco = "Rua Grande", Numero = "10", Bairro = "Centro", CodigoMunicipio = 2111300, Cep = "65010000" },
                Contato = new tcContato { Telefone = "(98) 98765-4321", Email = "fulano@example.com" }
            }
        };
        // Set on the Valores that only this RPS holds. Over the net 90, 0.65 and 3 give the rates
        // 0.0072 and 0.0333 that the tests expect.
        rps1.Servico.Valores.ValorPis = 0.65m;
        rps1.Servico.Valores.ValorCofins = 3m;
        // Second RPS has no taker, so the tests expect no taker DDD and a zero-filled taker
        // document in its signature.
        tcInfDeclaracaoPrestacaoServico rps2 = new tcInfDeclaracaoPrestacaoServico
        {
            Rps = new tcInfRps { Id = "rps" + (primeiroRps + 1), IdentificacaoRps = IdentificacaoRps((primeiroRps + 1).ToString()), DataEmissao = new DateTime(2026, 12, 13, 11, 0, 0) },
            Servico = Servico(200m, 0m, 1)
        };
        // The tests see this withholding as collection type R and as an "S" in the signature. The
        // 5 of deductions makes its signed value 200 - 5 = 195.
        rps2.Servico.IssRetido = 1;
        rps2.Servico.Valores.ValorDeducoes = 5m;

        // The envelope matches complements by position: ComplementoRps[i] and
        // ComplementoServicos[i] go with ListaRps[i], and QuantidadeRps must equal the two
        // entries. The service complements rebuild Servico, so they keep the discount but not the
        // PIS, COFINS, withholding or deductions set above.
        return new BeltaroEnviarLoteRpsEnvio
        {
            EnviarLoteRpsEnvio = new EnviarLoteRpsEnvio
            {
                LoteRps = new tcLoteRps
                {
                    Id = "lote" + primeiroRps,
                    CpfCnpj = new tcCpfCnpj { Item = CNPJ },
                    QuantidadeRps = 2,
                    ListaRps = new[] { new tcDeclaracaoPrestacaoServico { InfDeclaracaoPrestacaoServico = rps1 }, new tcDeclaracaoPrestacaoServico { InfDeclaracaoPrestacaoServico = rps2 } }
                }
            },
            ComplementoLote = new tcComplementoLote
            {
                DadosPrestador = new tcDadosPrestador
                {
                    IdentificacaoPrestador = Prestador(),
                    RazaoSocial = "Empresa Teste Ltda",
                    Endereco = new tcEndereco { CodigoMunicipio = 2111300 },
                    Contato = new tcContato { Telefone = "(98) 3232-1234" }
                }
            },
            ComplementoRps = new[] { new tcComplementoRps { NomeMunicipioTomador = "São Luís", Observacao = "Primeiro" }, new tcComplementoRps() },
            ComplementoServicos = new[]
            {
                new tcComplementoServico { IdentificacaoRps = IdentificacaoRps(primeiroRps.ToString()), Quantidade = 2, ValorUnitario = 50m, Servico = Servico(100m, 10m, 1) },
                new tcComplementoServico { IdentificacaoRps = IdentificacaoRps((primeiroRps + 1).ToString()), Quantidade = 4, ValorUnitario = 50m, Servico = Servico(200m, 0m, 1) }
            }
        };
    }

    public static BeltaroConsultarLoteRpsEnvio ConsultaLote(string protocolo)
    {
        // Queries by protocol only: tests pass the Protocolo returned by a send, or an unknown
        // value.
        return new BeltaroConsultarLoteRpsEnvio { ConsultarLoteRpsEnvio = new ConsultarLoteRpsEnvio { Prestador = Prestador(), Protocolo = protocolo } };
    }

    public static BeltaroConsultarNfseRpsEnvio ConsultaNfseRps(int numeroRps)
    {
        // Series and type come from IdentificacaoRps, so they match what Lote sent for that
        // number.
        return new BeltaroConsultarNfseRpsEnvio { ConsultarNfseRpsEnvio = new ConsultarNfseRpsEnvio { Prestador = Prestador(), IdentificacaoRps = IdentificacaoRps(numeroRps.ToString()) } };
    }

    public static BeltaroConsultarNfseEnvio ConsultaNfse(string numero)
    {
        // Only NumeroNfseFinal is filled in; the initial number of the range is left unset.
        return new BeltaroConsultarNfseEnvio { ConsultarNfseFaixaEnvio = new ConsultarNfseFaixaEnvio { Prestador = Prestador(), Faixa = new tcFaixa { NumeroNfseFinal = numero } } };
    }

    public static BeltaroCancelarNfseEnvio Cancelamento(string numero)
    {
        // The note is identified by its number together with the same CNPJ, municipal registration
        // and municipality code used in the batch.
        tcIdentificacaoNfse nfse = new tcIdentificacaoNfse { Numero = numero, CpfCnpj = new tcCpfCnpj { Item = CNPJ }, InscricaoMunicipal = INSCRICAO, CodigoMunicipio = 2111300 };
        // The request Id is "canc" followed by the note number, so it differs for each note.
        return new BeltaroCancelarNfseEnvio { CancelarNfseEnvio = new CancelarNfseEnvio { Pedido = new tcPedidoCancelamento { InfPedidoCancelamento = new tcInfPedidoCancelamento { Id = "canc" + numero, IdentificacaoNfse = nfse } } } };
    }
}

// Stand-in for the NFS-e integrator's library nfsecomum: the replies that the integrator builds
// for every plug-in.
namespace nfsecomum
{
    public static class Rotinas
    {
        public static string OperacaoNaoImplementada(string operacao)
        {
            return "<" + operacao + "Resposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E999</Codigo><Mensagem>Operacao " + operacao + " nao implementada para este municipio</Mensagem><Correcao>Utilize outra operacao.</Correcao></MensagemRetorno></ListaMensagemRetorno></" + operacao + "Resposta>";
        }
    }
}

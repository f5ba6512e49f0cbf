// Pedido de consulta de notas da prefeitura de São Luís (ReqConsultaNotas)
namespace nfse_saoluis_consulta_notas
{
    public class ReqConsultaNotas
    {
    }
}

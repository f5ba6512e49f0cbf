// Stand-in for the NFS-e integrator's library nfsecomum: keeps the city's XML of a note for
// transfer, in a folder under the working directory.
using System.IO;

namespace nfsecomum
{
    public static class GravaXmlPrefeitura
    {
        private const string DIR_TRANSFERENCIA = "transferencia";

        public static void GravaXmlPrefeituraConsulta(string cnpj, string numero, string xml)
        {
            Grava(cnpj, numero, "consulta", xml);
        }

        public static void GravaXmlPrefeituraCancelamento(string cnpj, string numero, string xml)
        {
            Grava(cnpj, numero, "cancelamento", xml);
        }

        private static void Grava(string cnpj, string numero, string tipo, string xml)
        {
            Directory.CreateDirectory(DIR_TRANSFERENCIA);
            File.WriteAllText(Path.Combine(DIR_TRANSFERENCIA, cnpj.Trim() + "." + numero + "." + tipo + ".xml"), xml);
        }
    }
}

// Stand-in for the NFS-e integrator's library Funcoes: the generic routines the plug-in calls.
using System.Text;
using System.Xml;

namespace Funcoes
{
    public static class FunGenericas
    {
        // Token of the company in integrador_nfse.xml: each child of the root is one company,
        // its CNPJ first.
        public static string BuscaChaveConfigurador(string cnpj)
        {
            XmlDocument conf = new XmlDocument();
            conf.Load("integrador_nfse.xml");
            foreach (XmlNode empresa in conf.DocumentElement.ChildNodes)
            {
                if (!empresa.FirstChild.InnerText.Equals(cnpj))
                    continue;
                XmlNode chave = empresa["chave"];
                return chave == null ? "" : chave.InnerText;
            }
            return "";
        }

        public static string AlfaTamanhoMax(string texto, int tamanho)
        {
            if (texto == null || texto.Length <= tamanho)
                return texto;
            return texto.Substring(0, tamanho);
        }

        public static string SoNumero(string texto)
        {
            StringBuilder numeros = new StringBuilder();
            foreach (char c in texto)
                if (char.IsDigit(c))
                    numeros.Append(c);
            return numeros.ToString();
        }
    }
}

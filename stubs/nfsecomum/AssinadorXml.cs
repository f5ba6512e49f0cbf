// Stand-in for the NFS-e integrator's library nfsecomum: the XML-DSig signer the plug-ins call.
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace nfsecomum
{
    public static class AssinadorXml
    {
        // Enveloped signature of the first element named tag: referenced by "#" + its attribute
        // atributoId, or the whole document when atributoId is null. The Signature element goes
        // right after the signed element.
        public static void AssinaXML(X509Certificate2 certificado, string tag, string atributoId, string naoUsado, ref XmlDocument doc)
        {
            XmlElement elemento = (XmlElement)doc.GetElementsByTagName(tag)[0];

            Reference referencia = new Reference(atributoId == null ? "" : "#" + elemento.GetAttribute(atributoId));
            referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            referencia.AddTransform(new XmlDsigC14NTransform());

            SignedXml assinado = new SignedXmlElemento(doc, elemento);
            assinado.SigningKey = certificado.PrivateKey;
            assinado.AddReference(referencia);
            KeyInfo keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(certificado));
            assinado.KeyInfo = keyInfo;
            assinado.ComputeSignature();

            elemento.ParentNode.InsertAfter(doc.ImportNode(assinado.GetXml(), true), elemento);
        }

        // The reference names the signed element itself, even where another element carries the
        // same Id (the cancel gives its Lote and its Nota one Id).
        private class SignedXmlElemento : SignedXml
        {
            private readonly XmlElement elemento;

            public SignedXmlElemento(XmlDocument doc, XmlElement elemento) : base(doc)
            {
                this.elemento = elemento;
            }

            public override XmlElement GetIdElement(XmlDocument document, string idValue)
            {
                return elemento;
            }
        }
    }
}

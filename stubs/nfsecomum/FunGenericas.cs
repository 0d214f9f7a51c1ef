// Stand-in for the host integrator's library (nfsecomum.dll), which is not part of this project:
// the host's generic XML routine that plugin_digifred calls.
using System.Xml;

namespace Funcoes
{
    public static class FunGenericas
    {
        /// <summary>
        /// The CompNfse elements of the reply whose prestador's CNPJ is cnpj, as XML text to go
        /// inside ListaNfse.
        /// </summary>
        public static string MontaCompNfse(string resposta, string cnpj)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(resposta);
            string lista = "";
            foreach (XmlElement compNfse in doc.GetElementsByTagName("CompNfse", "*"))
            {
                XmlElement prestador = (XmlElement)compNfse.GetElementsByTagName("Prestador", "*")[0];
                XmlNode cnpjPrestador = prestador == null ? null : prestador.GetElementsByTagName("Cnpj", "*")[0];
                if (cnpjPrestador != null && cnpjPrestador.InnerText == cnpj)
                    lista += compNfse.OuterXml;
            }
            return lista;
        }
    }
}

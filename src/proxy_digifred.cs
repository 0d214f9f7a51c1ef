/*
 * Sends each NFS-e operation as a SOAP 1.1 call through SoapHttpClientProtocol and returns the
 * service's outputXML text unchanged. Every method passes the same two strings, the header and
 * data messages, which XmlSerializer writes as escaped text inside nfseCabecMsg and nfseDadosMsg
 * rather than as nested XML. The class sets neither a Url nor a client certificate, so both must
 * be set on the instance before a call.
 */
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

// Client of the municipal NFS-e web service (ABRASF 2.0 WSDL: SOAP 1.1, document/literal,
// wrapped; each operation takes the header and data messages as text and answers outputXML).
namespace proxy_digifred
{
    [WebServiceBinding(Name = "NfseWSServiceSoapBinding", Namespace = NfseWSService.NAMESPACE)]
    public class NfseWSService : SoapHttpClientProtocol
    {
        /// <summary>
        /// This is the namespace of the request and response wrapper elements, and the prefix of
        /// every SOAPAction, which is this value, a slash and the operation name.
        /// </summary>
        public const string NAMESPACE = "http://nfse.abrasf.org.br";

        [SoapDocumentMethod(NAMESPACE + "/RecepcionarLoteRps", RequestElementName = "RecepcionarLoteRpsRequest", RequestNamespace = NAMESPACE, ResponseElementName = "RecepcionarLoteRpsResponse", ResponseNamespace = NAMESPACE)]
        [return: XmlElement("outputXML")]
        public string RecepcionarLoteRps(string nfseCabecMsg, string nfseDadosMsg)
        {
            // Invoke returns the response's values in an array, and element 0 is the outputXML
            // return. A SOAP fault from the service surfaces as a SoapException instead of a
            // result.
            return (string)Invoke("RecepcionarLoteRps", new object[] { nfseCabecMsg, nfseDadosMsg })[0];
        }

        [SoapDocumentMethod(NAMESPACE + "/ConsultarLoteRps", RequestElementName = "ConsultarLoteRpsRequest", RequestNamespace = NAMESPACE, ResponseElementName = "ConsultarLoteRpsResponse", ResponseNamespace = NAMESPACE)]
        [return: XmlElement("outputXML")]
        public string ConsultarLoteRps(string nfseCabecMsg, string nfseDadosMsg)
        {
            return (string)Invoke("ConsultarLoteRps", new object[] { nfseCabecMsg, nfseDadosMsg })[0];
        }

        [SoapDocumentMethod(NAMESPACE + "/ConsultarNfsePorRps", RequestElementName = "ConsultarNfsePorRpsRequest", RequestNamespace = NAMESPACE, ResponseElementName = "ConsultarNfsePorRpsResponse", ResponseNamespace = NAMESPACE)]
        [return: XmlElement("outputXML")]
        public string ConsultarNfsePorRps(string nfseCabecMsg, string nfseDadosMsg)
        {
            return (string)Invoke("ConsultarNfsePorRps", new object[] { nfseCabecMsg, nfseDadosMsg })[0];
        }

        [SoapDocumentMethod(NAMESPACE + "/ConsultarNfsePorFaixa", RequestElementName = "ConsultarNfsePorFaixaRequest", RequestNamespace = NAMESPACE, ResponseElementName = "ConsultarNfsePorFaixaResponse", ResponseNamespace = NAMESPACE)]
        [return: XmlElement("outputXML")]
        public string ConsultarNfsePorFaixa(string nfseCabecMsg, string nfseDadosMsg)
        {
            return (string)Invoke("ConsultarNfsePorFaixa", new object[] { nfseCabecMsg, nfseDadosMsg })[0];
        }

        [SoapDocumentMethod(NAMESPACE + "/CancelarNfse", RequestElementName = "CancelarNfseRequest", RequestNamespace = NAMESPACE, ResponseElementName = "CancelarNfseResponse", ResponseNamespace = NAMESPACE)]
        [return: XmlElement("outputXML")]
        public string CancelarNfse(string nfseCabecMsg, string nfseDadosMsg)
        {
            return (string)Invoke("CancelarNfse", new object[] { nfseCabecMsg, nfseDadosMsg })[0];
        }
    }
}

/*
 * Converts NFS-e requests from the host's common types (nfsetipos) into this service's generated
 * types (nfse_digifred) and exchanges them with the proxy_digifred web service client. Each
 * operation that contacts the service works the same way. It maps the request, serializes it with
 * XmlSerializer, and signs lote and cancel requests when a certificate is given. It then hands the
 * document to ValidadorXml.ValidaXML with nfse_digifred.xsd and calls the service with the fixed
 * CABECALHO header. Replies arrive with &lt; and &gt; escaped and are unescaped. Send and cancel
 * replies are then rebuilt as common XML by string concatenation. Query replies are deserialized,
 * mapped back and reserialized. Every service call also replaces the process-wide certificate
 * validation callback, and the field sit carries an E178 result between two conversion methods.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Xml;
using nfse_digifred;

namespace plugins
{
    /// <summary>
    /// Implements nfsecomum.IPluginSolucao, and each operation returns its XML text through a ref
    /// string parameter. Failures raised before a reply is parsed leave the method as exceptions:
    /// serialization errors, whatever ValidaXML raises, and network faults. Of the operations, only
    /// sending and cancelling turn later errors into an E99 message.
    /// </summary>
    public class plugin_digifred : nfsecomum.IPluginSolucao
    {
        /// <summary>
        /// Reported to the host by Versao. VERSAO below only appears in the log line each operation
        /// writes on entry.
        /// </summary>
        const string VERSAONOVA = "3";
        const string VERSAO = "v3 26/05/2025";

        /// <summary>
        /// Namespace handed to ValidadorXml.ValidaXML with nfse_digifred.xsd before each request
        /// goes out. The replies rebuilt by string in this class declare the same namespace as a
        /// literal.
        /// </summary>
        private const string NAMESPACE = "http://www.abrasf.org.br/nfse.xsd";
        /// <summary>
        /// Fixed header document passed as the first argument of every proxy call. It declares data
        /// version 2.00 and does not vary by operation or prestador.
        /// </summary>
        private const string CABECALHO = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><cabecalho versao=\"2.00\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><versaoDados>2.00</versaoDados></cabecalho>";

        /// <summary>
        /// Shared state across calls on this instance. ConverteListaMensagemRetorno sets it to 2
        /// when a reply carries code E178, and ConverteConsultarLoteRpsResposta sets it back to 3
        /// before converting each reply's messages, then reads it.
        /// </summary>
        public sbyte sit = 3;

        /// <summary>
        /// The incoming value is ignored, and the ref parameter always receives VERSAONOVA.
        /// </summary>
        public void Versao(ref string versao)
        {
            versao = VERSAONOVA;
        }

        /// <summary>
        /// Fills two fixed endpoint strings that differ only in one path segment. The operations
        /// below do not read them; they take the endpoint from their url parameter, so choosing
        /// between the two is left to the caller.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            producao = "https://sim.digifred.net.br/MUNICIPIO/nfse/ws/principal";
            homologacao = "https://sim.digifred.net.br/MUNICIPIO_homolog/nfse/ws/principal";
        }

        /// <summary>
        /// Installed as ServicePointManager.ServerCertificateValidationCallback before each service
        /// call. It accepts the server only when the TLS handshake reported no policy errors, so a
        /// name mismatch, a missing certificate or a broken chain makes the call fail.
        /// </summary>
        private static bool ValidaCertificado(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // The certificate name is logged before the decision, so rejected servers still show
            // up in the log.
            nfsecomum.Log.WriteLine("Validando certificado: " + certificate.GetName());
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }
        
        /// <summary>
        /// Sends a lote of RPS and writes a normalized EnviarLoteRpsResposta into resposta. The
        /// steps must stay in this order: convert, serialize, strip the xsi/xsd declarations, sign,
        /// validate, send. Changing the text after AssinaXML would break what it produced, and the
        /// check runs on the signed document. The reply ends up as a message list, a single message
        /// built from the first Codigo, a success with NumeroLote, DataRecebimento and Protocolo,
        /// or E99.
        /// </summary>
        public void BeltaroEnviarLoteRps(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, String url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_digifred BeltaroEnviarLoteRps " + VERSAO);
            nfse_digifred.EnviarLoteRpsEnvio origEnvio = ConverteEnviarLoteRpsEnvio(envio);

            // The 512000 is only an initial capacity. Length reflects the bytes actually written,
            // so larger lotes still fit and smaller ones are not padded.
            Stream streamRsp = new MemoryStream(512000);
            var serializer = new XmlSerializer(typeof(nfse_digifred.EnviarLoteRpsEnvio));
            serializer.Serialize(streamRsp, origEnvio);
            // Rewinding is required: without it Read would start at the end of the stream and copy
            // no bytes.
            streamRsp.Seek(0, SeekOrigin.Begin);
            Byte[] arrByte = new Byte[streamRsp.Length];
            streamRsp.Read(arrByte, 0, (int)streamRsp.Length);
            string xmlIn = System.Text.Encoding.UTF8.GetString(arrByte);

            // Logged before signing, so this log entry still shows the xsi/xsd declarations the
            // next line removes.
            nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + xmlIn);

            // XmlSerializer adds xsi and xsd prefix declarations to the root element. They are
            // removed as plain text before loading, so they are not part of what gets signed. The
            // match is exact, including the leading space and the double quotes.
            xmlIn = xmlIn.Replace(" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"", "").Replace(" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"", "");
            XmlDocument xIn = new XmlDocument();
            xIn.LoadXml(xmlIn);
            // Without a certificate the lote goes out unsigned, and the rest of the path runs
            // unchanged.
            if (certificado != null)
            {
                nfsecomum.Log.WriteLine("certificado versao: " + certificado.Version);
                nfsecomum.Log.WriteLine("certificado expira: " + certificado.GetExpirationDateString());
                // Declarations are processed before LoteRps, so whatever AssinaXML adds for them
                // is already in place when the lote itself is signed. Both Id values had their
                // colons removed during conversion.
                nfsecomum.AssinadorXml.AssinaXML(certificado, "InfDeclaracaoPrestacaoServico", "Id", null, ref xIn);
                nfsecomum.AssinadorXml.AssinaXML(certificado, "LoteRps", "Id", null, ref xIn);
            }
            // Re-read after signing so that the text sent to the service and the logged text
            // include what AssinaXML added.
            xmlIn = xIn.OuterXml;

            nfsecomum.Log.WriteLine("ENVIO assinado\r\n" + xmlIn);

            // Runs on the document after AssinaXML, so it sees the signature content as well as
            // the converted data.
            nfsecomum.ValidadorXml.ValidaXML(NAMESPACE, "nfse_digifred.xsd", xIn);
                        
            // A new proxy is created on each call, so its ClientCertificates list starts empty
            // every time.
            proxy_digifred.NfseWSService servico = new proxy_digifred.NfseWSService();
            servico.Url = url;
            // The callback is static and process-wide. Assigning it here changes certificate
            // checking for every later HTTPS request in the process, not only this proxy's.
            System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;

            if (url.StartsWith("https"))
            {
                servico.ClientCertificates.Add(certificado);
            }
            string retorno = servico.RecepcionarLoteRps(CABECALHO, xmlIn);
            // The service returns its XML escaped inside the SOAP result, so &lt; and &gt; are
            // turned back into markup before parsing. Every occurrence is replaced, including any
            // that were escaped inside text values.
            retorno = retorno.Replace("&lt;", "<").Replace("&gt;", ">");

            nfsecomum.Log.WriteLine("RESPOSTA\r\n" + retorno);

            // This first parse sits outside the try, so a reply that is not well-formed after
            // unescaping throws out of the method instead of becoming E99. XmlResolver is null, so
            // no external DTD or entity is fetched.
            XmlDocument xDoc = new XmlDocument();
            xDoc.XmlResolver = null;
            xDoc.LoadXml(retorno);

            resposta = "";
            XmlNodeList listaMensagemRetorno = null;
            XmlNodeList codigo = null;
            XmlNodeList mensagem = null;
            XmlNodeList correcao = null;
            resposta = retorno;

            // From here every failure is caught and becomes the E99 reply. The same text is parsed
            // again, because resposta now equals retorno.
            try {
                xDoc.LoadXml(resposta);
                // The "*" wildcard matches elements by local name in any namespace and at any
                // depth. The Codigo and Mensagem lists therefore also include the elements nested
                // inside MensagemRetorno.
                listaMensagemRetorno = xDoc.GetElementsByTagName("MensagemRetorno", "*");
                codigo = xDoc.GetElementsByTagName("Codigo", "*");
                mensagem = xDoc.GetElementsByTagName("Mensagem", "*");
                correcao = xDoc.GetElementsByTagName("Correcao", "*");
                // MensagemRetorno elements take priority over the bare Codigo fallback. For
                // example, two MensagemRetorno nodes with E1 and E2 give one ListaMensagemRetorno
                // with two entries in document order.
                if (listaMensagemRetorno != null && listaMensagemRetorno.Count > 0) {
                    // retorno de erro
                    resposta = "";
                    foreach (XmlNode n in listaMensagemRetorno) {
                        // Children are read by position as Codigo, Mensagem, Correcao. A
                        // MensagemRetorno with fewer than two children throws, and the catch
                        // below turns that into an E99 reply.
                        resposta = resposta + "<MensagemRetorno><Codigo>" + n.ChildNodes.Item(0).InnerText + "</Codigo><Mensagem>" + n.ChildNodes.Item(1).InnerText + "</Mensagem>";
                        // Correcao is written only when a third child exists and has text. An
                        // empty Correcao in the reply is dropped rather than copied as an empty
                        // element.
                        if (n.ChildNodes.Item(2) != null && n.ChildNodes.Item(2).InnerText != "") {
                            resposta = resposta + "<Correcao>" + n.ChildNodes.Item(2).InnerText + "</Correcao>";
                        }
                        resposta = resposta + "</MensagemRetorno>";
                    }
                    // The accumulated entries are wrapped in a single
                    // EnviarLoteRpsResposta/ListaMensagemRetorno in the service namespace.
                    resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + resposta + "</ListaMensagemRetorno></EnviarLoteRpsResposta>";
                } else {
                    // Used when Codigo appears without any MensagemRetorno wrapper. Only the first
                    // Codigo and the first Mensagem are used. A Codigo with no Mensagem makes
                    // mensagem[0] null, and the resulting exception ends in E99.
                    if (codigo != null && codigo.Count > 0) {
                        // retorno de erro
                        resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>" + codigo[0].InnerText + "</Codigo><Mensagem>" + mensagem[0].InnerText + "</Mensagem>";
                        if (correcao != null && correcao.Count > 0 && correcao[0].InnerText != "") {
                            resposta = resposta + "<Correcao>" + correcao[0].InnerText + "</Correcao>";
                        }
                        resposta = resposta + "</MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
                    } else {
                        // Success case: the first NumeroLote, Protocolo and DataRecebimento are
                        // copied as text and written in the order NumeroLote, DataRecebimento,
                        // Protocolo. If any of them is missing, its list's [0] is null and the
                        // path falls to E99.
                        string numeroLote = xDoc.GetElementsByTagName("NumeroLote", "*")[0].InnerText;
                        string protocolo = xDoc.GetElementsByTagName("Protocolo", "*")[0].InnerText;
                        string dataRecebimento = xDoc.GetElementsByTagName("DataRecebimento", "*")[0].InnerText;                    
                        resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><NumeroLote>" + numeroLote + "</NumeroLote><DataRecebimento>" + dataRecebimento + "</DataRecebimento><Protocolo>" + protocolo + "</Protocolo></EnviarLoteRpsResposta>";
                    }
                }
            }
            catch (Exception exx) {
                // exx.ToString() includes the stack trace, so the log carries more detail than the
                // message the host receives.
                nfsecomum.Log.WriteLine("ERRO converteEnviarLoteRpsRespostaOrig(): " + exx.ToString());
                // The exception text is escaped, since stack traces may hold &, < and >.
                resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>" + System.Security.SecurityElement.Escape(exx.ToString()) + "</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
            }
        }

        /// <summary>
        /// Never contacts the service. tentativas and intervalo are not read, and resposta receives
        /// whatever Rotinas.OperacaoNaoImplementada builds for "EnviarLoteRpsSincrono".
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, String url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_digifred BeltaroEnviarLoteRpsSincrono " + VERSAO);
            resposta = nfsecomum.Rotinas.OperacaoNaoImplementada("EnviarLoteRpsSincrono");
        }

        /// <summary>
        /// Queries a lote by protocol. The request is neither signed nor stripped of xsi/xsd
        /// declarations. The reply is deserialized into the service's ConsultarLoteRpsResposta and
        /// mapped to the common type, with the raw text passed along for the messages, then
        /// serialized again. No exception is caught here, so an unreadable reply reaches the
        /// caller.
        /// </summary>
        public void BeltaroConsultarLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, String url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_digifred BeltaroConsultarLoteRps " + VERSAO);
            nfse_digifred.ConsultarLoteRpsEnvio origEnvio = ConverteConsultarLoteRpsEnvio(envio.ConsultarLoteRpsEnvio);

            Stream streamRsp = new MemoryStream(512000);
            var serializer = new XmlSerializer(typeof(nfse_digifred.ConsultarLoteRpsEnvio));
            serializer.Serialize(streamRsp, origEnvio);
            streamRsp.Seek(0, SeekOrigin.Begin);
            Byte[] arrByte = new Byte[streamRsp.Length];
            streamRsp.Read(arrByte, 0, (int)streamRsp.Length);
            string xmlIn = System.Text.Encoding.UTF8.GetString(arrByte);

            nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + xmlIn);

            XmlDocument xIn = new XmlDocument();
            xIn.LoadXml(xmlIn);
            nfsecomum.ValidadorXml.ValidaXML(NAMESPACE, "nfse_digifred.xsd", xIn);

            proxy_digifred.NfseWSService servico = new proxy_digifred.NfseWSService();
            servico.Url = url;
            System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;
            if (url.StartsWith("https"))
            {
                servico.ClientCertificates.Add(certificado);
            }
            string retorno = servico.ConsultarLoteRps(CABECALHO, xmlIn);
            retorno = retorno.Replace("&lt;", "<").Replace("&gt;", ">");
            nfsecomum.Log.WriteLine("RESPOSTA\r\n" + retorno);

            // The unescaped reply is encoded back to UTF-8 in a fresh stream for XmlSerializer. A
            // root element that does not match ConsultarLoteRpsResposta makes Deserialize throw
            // InvalidOperationException.
            streamRsp = new MemoryStream(512000);
            arrByte = System.Text.Encoding.UTF8.GetBytes(retorno);
            streamRsp.Write(arrByte, 0, arrByte.Length);
            streamRsp.Seek(0, SeekOrigin.Begin);
            XmlSerializer deserializer = new XmlSerializer(typeof(nfse_digifred.ConsultarLoteRpsResposta));
            nfse_digifred.ConsultarLoteRpsResposta respOrig = (nfse_digifred.ConsultarLoteRpsResposta)deserializer.Deserialize(XmlReader.Create(streamRsp));

            // Both forms are needed: the typed Item decides which branch applies, while message
            // lists are read again from the raw text.
            nfsetipos.ConsultarLoteRpsResposta resposta_dest = ConverteConsultarLoteRpsResposta(respOrig, retorno);

            // Serialized with the common type's serializer; this text, as written by
            // XmlSerializer, is what the host receives.
            streamRsp = new MemoryStream(512000);
            serializer = new XmlSerializer(typeof(nfsetipos.ConsultarLoteRpsResposta));
            serializer.Serialize(streamRsp, resposta_dest);
            streamRsp.Seek(0, SeekOrigin.Begin);
            arrByte = new Byte[streamRsp.Length];
            streamRsp.Read(arrByte, 0, (int)streamRsp.Length);
            resposta = System.Text.Encoding.UTF8.GetString(arrByte);

            nfsecomum.Log.WriteLine("RESPOSTA convertida\r\n" + resposta);
        }

        /// <summary>
        /// Looks up the NFS-e for one RPS, identified by Numero, Serie and Tipo. It uses the same
        /// unsigned round trip as the lote query: serialize, check, call ConsultarNfsePorRps,
        /// deserialize into the service type, map with ConverteConsultarNfseRpsResposta and
        /// serialize to the common type.
        /// </summary>
        public void BeltaroConsultarNfseRps(nfsetipos.BeltaroConsultarNfseRpsEnvio envio, String url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_digifred BeltaroConsultarNfseRps " + VERSAO);
            nfse_digifred.ConsultarNfseRpsEnvio origEnvio = ConverteConsultarNfseRpsEnvio(envio.ConsultarNfseRpsEnvio);

            Stream streamRsp = new MemoryStream(512000);
            var serializer = new XmlSerializer(typeof(nfse_digifred.ConsultarNfseRpsEnvio));
            serializer.Serialize(streamRsp, origEnvio);
            streamRsp.Seek(0, SeekOrigin.Begin);
            Byte[] arrByte = new Byte[streamRsp.Length];
            streamRsp.Read(arrByte, 0, (int)streamRsp.Length);
            string xmlIn = System.Text.Encoding.UTF8.GetString(arrByte);

            nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + xmlIn);

            XmlDocument xIn = new XmlDocument();
            xIn.LoadXml(xmlIn);
            nfsecomum.ValidadorXml.ValidaXML(NAMESPACE, "nfse_digifred.xsd", xIn);

            proxy_digifred.NfseWSService servico = new proxy_digifred.NfseWSService();
            servico.Url = url;
            System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;
            if (url.StartsWith("https"))
            {
                servico.ClientCertificates.Add(certificado);
            }
            string retorno = servico.ConsultarNfsePorRps(CABECALHO, xmlIn);
            retorno = retorno.Replace("&lt;", "<").Replace("&gt;", ">");
            nfsecomum.Log.WriteLine("RESPOSTA\r\n" + retorno);

            streamRsp = new MemoryStream(512000);
            arrByte = System.Text.Encoding.UTF8.GetBytes(retorno);
            streamRsp.Write(arrByte, 0, arrByte.Length);
            streamRsp.Seek(0, SeekOrigin.Begin);
            XmlSerializer deserializer = new XmlSerializer(typeof(nfse_digifred.ConsultarNfseRpsResposta));
            nfse_digifred.ConsultarNfseRpsResposta respOrig = (nfse_digifred.ConsultarNfseRpsResposta)deserializer.Deserialize(XmlReader.Create(streamRsp));

            nfsetipos.ConsultarNfseRpsResposta resposta_dest = ConverteConsultarNfseRpsResposta(respOrig, retorno);

            streamRsp = new MemoryStream(512000);
            serializer = new XmlSerializer(typeof(nfsetipos.ConsultarNfseRpsResposta));
            serializer.Serialize(streamRsp, resposta_dest);
            streamRsp.Seek(0, SeekOrigin.Begin);
            arrByte = new Byte[streamRsp.Length];
            streamRsp.Read(arrByte, 0, (int)streamRsp.Length);
            resposta = System.Text.Encoding.UTF8.GetString(arrByte);

            nfsecomum.Log.WriteLine("RESPOSTA convertida\r\n" + resposta);
        }

        /// <summary>
        /// Queries NFS-e by a number range and page through ConsultarNfsePorFaixa, using the same
        /// unsigned round trip as the other queries. The service's faixa reply is mapped by
        /// ConverteConsultarNfseResposta into the common ConsultarNfseFaixaResposta.
        /// </summary>
        public void BeltaroConsultarNfse(nfsetipos.BeltaroConsultarNfseEnvio envio, String url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_digifred BeltaroConsultarNfse " + VERSAO);
            nfse_digifred.ConsultarNfseFaixaEnvio origEnvio = ConverteConsultarNfseEnvio(envio.ConsultarNfseFaixaEnvio);

            Stream streamRsp = new MemoryStream(512000);
            var serializer = new XmlSerializer(typeof(nfse_digifred.ConsultarNfseFaixaEnvio));
            serializer.Serialize(streamRsp, origEnvio);
            streamRsp.Seek(0, SeekOrigin.Begin);
            Byte[] arrByte = new Byte[streamRsp.Length];
            streamRsp.Read(arrByte, 0, (int)streamRsp.Length);
            string xmlIn = System.Text.Encoding.UTF8.GetString(arrByte);

            nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + xmlIn);

            XmlDocument xIn = new XmlDocument();
            xIn.LoadXml(xmlIn);
            nfsecomum.ValidadorXml.ValidaXML(NAMESPACE, "nfse_digifred.xsd", xIn);

            proxy_digifred.NfseWSService servico = new proxy_digifred.NfseWSService();
            servico.Url = url;
            System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;
            if (url.StartsWith("https"))
            {
                servico.ClientCertificates.Add(certificado);
            }
            string retorno = servico.ConsultarNfsePorFaixa(CABECALHO, xmlIn);
            retorno = retorno.Replace("&lt;", "<").Replace("&gt;", ">");
            nfsecomum.Log.WriteLine("RESPOSTA\r\n" + retorno);

            streamRsp = new MemoryStream(512000);
            arrByte = System.Text.Encoding.UTF8.GetBytes(retorno);
            streamRsp.Write(arrByte, 0, arrByte.Length);
            streamRsp.Seek(0, SeekOrigin.Begin);
            XmlSerializer deserializer = new XmlSerializer(typeof(nfse_digifred.ConsultarNfseFaixaResposta));
            nfse_digifred.ConsultarNfseFaixaResposta respOrig = (nfse_digifred.ConsultarNfseFaixaResposta)deserializer.Deserialize(XmlReader.Create(streamRsp));

            nfsetipos.ConsultarNfseFaixaResposta resposta_dest = ConverteConsultarNfseResposta(respOrig, retorno);

            streamRsp = new MemoryStream(512000);
            serializer = new XmlSerializer(typeof(nfsetipos.ConsultarNfseFaixaResposta));
            serializer.Serialize(streamRsp, resposta_dest);
            streamRsp.Seek(0, SeekOrigin.Begin);
            arrByte = new Byte[streamRsp.Length];
            streamRsp.Read(arrByte, 0, (int)streamRsp.Length);
            resposta = System.Text.Encoding.UTF8.GetString(arrByte);

            nfsecomum.Log.WriteLine("RESPOSTA convertida\r\n" + resposta);
        }

        /// <summary>
        /// Cancels one NFS-e. The request loses its xsi/xsd declarations and, when a certificate is
        /// given, InfPedidoCancelamento is signed by its Id. The reply is not deserialized:
        /// ConverteCancelarNfseRespostaOrig rebuilds it from the raw text, using the original envio
        /// for the municipality code.
        /// </summary>
        public void BeltaroCancelarNfse(nfsetipos.BeltaroCancelarNfseEnvio envio, String url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_digifred BeltaroCancelarNfse " + VERSAO);
            nfse_digifred.CancelarNfseEnvio origEnvio = ConverteCancelarNfseEnvio(envio.CancelarNfseEnvio);

            Stream streamRsp = new MemoryStream(512000);
            var serializer = new XmlSerializer(typeof(nfse_digifred.CancelarNfseEnvio));
            serializer.Serialize(streamRsp, origEnvio);
            streamRsp.Seek(0, SeekOrigin.Begin);
            Byte[] arrByte = new Byte[streamRsp.Length];
            streamRsp.Read(arrByte, 0, (int)streamRsp.Length);
            string xmlIn = System.Text.Encoding.UTF8.GetString(arrByte);

            nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + xmlIn);

            xmlIn = xmlIn.Replace(" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"", "").Replace(" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"", "");

            XmlDocument xIn = new XmlDocument();
            xIn.LoadXml(xmlIn);

            // Without a certificate, xmlIn keeps the stripped, unsigned text. With one, it is
            // replaced by the signed document. The check below always runs on xIn.
            if (certificado != null)
            {
                // Only InfPedidoCancelamento is signed, referenced by its colon-free Id attribute.
                nfsecomum.AssinadorXml.AssinaXML(certificado, "InfPedidoCancelamento", "Id", null, ref xIn);
                xmlIn = xIn.OuterXml;
            }

            nfsecomum.Log.WriteLine("ENVIO assinado\r\n" + xmlIn);

            nfsecomum.ValidadorXml.ValidaXML(NAMESPACE, "nfse_digifred.xsd", xIn);

            proxy_digifred.NfseWSService servico = new proxy_digifred.NfseWSService();
            servico.Url = url;
            System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;
            if (url.StartsWith("https"))
            {
                servico.ClientCertificates.Add(certificado);
            }
            string retorno = servico.CancelarNfse(CABECALHO, xmlIn);
            retorno = retorno.Replace("&lt;", "<").Replace("&gt;", ">");
            nfsecomum.Log.WriteLine("RESPOSTA\r\n" + retorno);

            // The conversion has its own catch, so parse or lookup failures in the reply become an
            // E99 CancelarNfseResposta. Only failures before this point throw to the caller.
            resposta = ConverteCancelarNfseRespostaOrig(retorno, envio);

            nfsecomum.Log.WriteLine("RESPOSTA convertida\r\n" + resposta);
        }

        /// <summary>
        /// Returns whatever Rotinas.OperacaoNaoImplementada builds for this operation name, without
        /// contacting the service.
        /// </summary>
        private string ConsultarSituacaoLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, String url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado)
        {
            return nfsecomum.Rotinas.OperacaoNaoImplementada("CONSULTAR SITUAÇÃO LOTE RPS");
        }


        #region conversões

        // conversao em "lote"
        public nfse_digifred.EnviarLoteRpsEnvio ConverteEnviarLoteRpsEnvio(nfsetipos.BeltaroEnviarLoteRpsEnvio envio)
        {
            // Maps a common lote to the service lote. ListaRps must hold at least QuantidadeRps
            // entries, each with Rps, Servico, Valores, Prestador and Tomador set, and
            // envio.ComplementoLote.DadosPrestador.Endereco must be present; all of these are read
            // without null checks. Several fields are not copied one to one: Id values lose their
            // colons, and most amounts are rounded to two places. ISS and MunicipioIncidencia
            // depend on ExigibilidadeISS, and the tomador's inscrição and country depend on
            // municipality and country.
            nfsetipos.EnviarLoteRpsEnvio origEnvio = envio.EnviarLoteRpsEnvio;
            nfse_digifred.EnviarLoteRpsEnvio destEnvio = new nfse_digifred.EnviarLoteRpsEnvio();

            //envelope
            destEnvio.LoteRps = new nfse_digifred.tcLoteRps();
            destEnvio.LoteRps.Id = origEnvio.LoteRps.Id;
            // Colons are removed, e.g. "lote:15" becomes "lote15". Each declaration Id below gets
            // the same treatment, and AssinaXML later references these values through the Id
            // attribute.
            if (destEnvio.LoteRps.Id.Contains(":"))
                destEnvio.LoteRps.Id = destEnvio.LoteRps.Id.Replace(":", "");
            destEnvio.LoteRps.versao = origEnvio.LoteRps.versao;
            destEnvio.LoteRps.NumeroLote = origEnvio.LoteRps.NumeroLote;
            destEnvio.LoteRps.CpfCnpj = new nfse_digifred.tcCpfCnpj();
            // Any common choice other than Cnpj is mapped to Cpf, so the destination always holds
            // one of the two.
            destEnvio.LoteRps.CpfCnpj.ItemElementName = (origEnvio.LoteRps.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? nfse_digifred.ItemChoiceType.Cnpj : nfse_digifred.ItemChoiceType.Cpf;
            destEnvio.LoteRps.CpfCnpj.Item = origEnvio.LoteRps.CpfCnpj.Item;
            destEnvio.LoteRps.InscricaoMunicipal = origEnvio.LoteRps.InscricaoMunicipal;
            destEnvio.LoteRps.QuantidadeRps = origEnvio.LoteRps.QuantidadeRps;
            // The array is sized from QuantidadeRps, not from the source list. A count larger than
            // ListaRps throws IndexOutOfRangeException, and a smaller one sends only the first
            // QuantidadeRps entries.
            destEnvio.LoteRps.ListaRps = new nfse_digifred.tcDeclaracaoPrestacaoServico[destEnvio.LoteRps.QuantidadeRps];
            for (int i = 0; i < destEnvio.LoteRps.QuantidadeRps; i++)
            {
                destEnvio.LoteRps.ListaRps[i] = new nfse_digifred.tcDeclaracaoPrestacaoServico();
                destEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico = new nfse_digifred.tcInfDeclaracaoPrestacaoServico();
                nfse_digifred.tcInfDeclaracaoPrestacaoServico tcInfDpsDest = destEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                nfsetipos.tcInfDeclaracaoPrestacaoServico tcInfDpsOrig = origEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;

                //"virtual" <rps></rps>
                tcInfDpsDest.Rps = new nfse_digifred.tcInfRps();
                nfse_digifred.tcInfRps tcInfRpsDest = tcInfDpsDest.Rps;
                nfsetipos.tcInfRps tcInfRpsOrig = tcInfDpsOrig.Rps;
                
                tcInfDpsDest.Competencia = tcInfDpsOrig.Competencia;

                // "virtual" <servico></servico>
                tcInfDpsDest.Servico = new nfse_digifred.tcDadosServico();
                nfse_digifred.tcDadosServico tcServicoDest = tcInfDpsDest.Servico;
                nfsetipos.tcDadosServico origTcDadosServico = tcInfDpsOrig.Servico;

                // The declaration is identified by the common Rps.Id, so the element signed later
                // carries the RPS Id without colons.
                tcInfDpsDest.Id = tcInfRpsOrig.Id;
                if (tcInfDpsDest.Id.Contains(":"))
                    tcInfDpsDest.Id = tcInfDpsDest.Id.Replace(":", "");

                tcInfRpsDest.IdentificacaoRps = new nfse_digifred.tcIdentificacaoRps();
                tcInfRpsDest.IdentificacaoRps.Numero = tcInfRpsOrig.IdentificacaoRps.Numero;
                tcInfRpsDest.IdentificacaoRps.Serie = tcInfRpsOrig.IdentificacaoRps.Serie;
                tcInfRpsDest.IdentificacaoRps.Tipo = tcInfRpsOrig.IdentificacaoRps.Tipo;
                tcInfRpsDest.DataEmissao = tcInfRpsOrig.DataEmissao;
                tcInfRpsDest.Status = tcInfRpsOrig.Status;
                // RpsSubstituido is always cleared, so a substitution given in the common request
                // is not sent.
                tcInfRpsDest.RpsSubstituido = null;

                // Copied only when flagged as specified. Otherwise the destination keeps the new
                // object's values and the serializer omits the element.
                if (tcInfDpsOrig.RegimeEspecialTributacaoSpecified)
                {
                    tcInfDpsDest.RegimeEspecialTributacaoSpecified = true;
                    tcInfDpsDest.RegimeEspecialTributacao = tcInfDpsOrig.RegimeEspecialTributacao;
                }
                tcInfDpsDest.OptanteSimplesNacional = tcInfDpsOrig.OptanteSimplesNacional;
                tcInfDpsDest.IncentivoFiscal = tcInfDpsOrig.IncentivoFiscal;

                tcServicoDest.Valores = new nfse_digifred.tcValoresDeclaracaoServico();
                nfse_digifred.tcValoresDeclaracaoServico destTcValoresDeclaracaoServico = tcServicoDest.Valores;
                nfsetipos.tcValoresDeclaracaoServico origTcValoresDeclaracaoServico = origTcDadosServico.Valores;

                // Each amount goes through ToString("N2") and back through Convert.ToDecimal, both
                // using the current culture, which rounds it to two places. For example, 1234.567
                // becomes "1,234.57" under en-US and parses back as 1234.57. Each Specified flag
                // is copied unchanged next to its value.
                destTcValoresDeclaracaoServico.ValorServicos = Convert.ToDecimal(origTcValoresDeclaracaoServico.ValorServicos.ToString("N2"));

                destTcValoresDeclaracaoServico.ValorDeducoes = Convert.ToDecimal(origTcValoresDeclaracaoServico.ValorDeducoes.ToString("N2"));
                destTcValoresDeclaracaoServico.ValorDeducoesSpecified = origTcValoresDeclaracaoServico.ValorDeducoesSpecified;

                destTcValoresDeclaracaoServico.ValorPis = Convert.ToDecimal(origTcValoresDeclaracaoServico.ValorPis.ToString("N2"));
                destTcValoresDeclaracaoServico.ValorPisSpecified = origTcValoresDeclaracaoServico.ValorPisSpecified;

                destTcValoresDeclaracaoServico.ValorCofins = Convert.ToDecimal(origTcValoresDeclaracaoServico.ValorCofins.ToString("N2"));
                destTcValoresDeclaracaoServico.ValorCofinsSpecified = origTcValoresDeclaracaoServico.ValorCofinsSpecified;

                destTcValoresDeclaracaoServico.ValorInss = Convert.ToDecimal(origTcValoresDeclaracaoServico.ValorInss.ToString("N2"));
                destTcValoresDeclaracaoServico.ValorInssSpecified = origTcValoresDeclaracaoServico.ValorInssSpecified;

                destTcValoresDeclaracaoServico.ValorIr = Convert.ToDecimal(origTcValoresDeclaracaoServico.ValorIr.ToString("N2"));
                destTcValoresDeclaracaoServico.ValorIrSpecified = origTcValoresDeclaracaoServico.ValorIrSpecified;

                destTcValoresDeclaracaoServico.ValorCsll = Convert.ToDecimal(origTcValoresDeclaracaoServico.ValorCsll.ToString("N2"));
                destTcValoresDeclaracaoServico.ValorCsllSpecified = origTcValoresDeclaracaoServico.ValorCsllSpecified;
                destTcValoresDeclaracaoServico.OutrasRetencoes = Convert.ToDecimal(origTcValoresDeclaracaoServico.OutrasRetencoes.ToString("N2"));
                destTcValoresDeclaracaoServico.OutrasRetencoesSpecified = origTcValoresDeclaracaoServico.OutrasRetencoesSpecified;

                // Regra para nao enviar o ISS caso a nota seja no simples nacional, municipal e exigibilidade 1.
                if (!((tcInfDpsOrig.OptanteSimplesNacional == 2) && (tcInfDpsOrig.Servico.ExigibilidadeISS == 1) && tcInfDpsOrig.Servico.CodigoMunicipio == envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio))
                {
                    destTcValoresDeclaracaoServico.ValorIss = Convert.ToDecimal(origTcValoresDeclaracaoServico.ValorIss.ToString("N2"));
                    destTcValoresDeclaracaoServico.ValorIssSpecified = origTcValoresDeclaracaoServico.ValorIssSpecified;
                    destTcValoresDeclaracaoServico.Aliquota = origTcValoresDeclaracaoServico.Aliquota;
                    destTcValoresDeclaracaoServico.AliquotaSpecified = origTcValoresDeclaracaoServico.AliquotaSpecified;
                }

                // Discounts are copied as they are, without the two-place rounding used for the
                // amounts above.
                destTcValoresDeclaracaoServico.DescontoIncondicionado = origTcValoresDeclaracaoServico.DescontoIncondicionado;
                destTcValoresDeclaracaoServico.DescontoIncondicionadoSpecified = origTcValoresDeclaracaoServico.DescontoIncondicionadoSpecified;

                destTcValoresDeclaracaoServico.DescontoCondicionado = origTcValoresDeclaracaoServico.DescontoCondicionado;
                destTcValoresDeclaracaoServico.DescontoCondicionadoSpecified = origTcValoresDeclaracaoServico.DescontoCondicionadoSpecified;

                tcServicoDest.IssRetido = origTcDadosServico.IssRetido;
                // When IssRetido is 1, ResponsavelRetencao is forced to 1 and marked specified,
                // whatever the common request held. For other IssRetido values it is left unset.
                if (tcServicoDest.IssRetido == 1)
                {
                    tcServicoDest.ResponsavelRetencaoSpecified = true;
                    tcServicoDest.ResponsavelRetencao = 1;
                }
                tcServicoDest.ItemListaServico = origTcDadosServico.ItemListaServico;
                tcServicoDest.CodigoCnaeSpecified = origTcDadosServico.CodigoCnaeSpecified;
                tcServicoDest.CodigoCnae = origTcDadosServico.CodigoCnae;
                tcServicoDest.CodigoTributacaoMunicipio = origTcDadosServico.CodigoTributacaoMunicipio;
                tcServicoDest.Discriminacao = origTcDadosServico.Discriminacao;
                tcServicoDest.CodigoMunicipio = origTcDadosServico.CodigoMunicipio;
                tcServicoDest.ExigibilidadeISS = origTcDadosServico.ExigibilidadeISS;
                // MunicipioIncidencia starts unspecified and is sent only for ExigibilidadeISS 1,
                // 6 or 7, taking the service CodigoMunicipio. With ExigibilidadeISS 3, for
                // example, no MunicipioIncidencia is sent even if the common request had one.
                tcServicoDest.MunicipioIncidenciaSpecified = false;
                if (origTcDadosServico.ExigibilidadeISS == 1 || origTcDadosServico.ExigibilidadeISS == 6 || origTcDadosServico.ExigibilidadeISS == 7)
                {
                    tcServicoDest.MunicipioIncidenciaSpecified = true;
                    tcServicoDest.MunicipioIncidencia = origTcDadosServico.CodigoMunicipio;
                }
                
                tcInfDpsDest.Prestador = new nfse_digifred.tcIdentificacaoPrestador();
                tcInfDpsDest.Prestador.CpfCnpj = new nfse_digifred.tcCpfCnpj();
                tcInfDpsDest.Prestador.CpfCnpj.ItemElementName = (tcInfDpsOrig.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? nfse_digifred.ItemChoiceType.Cnpj : nfse_digifred.ItemChoiceType.Cpf;
                tcInfDpsDest.Prestador.CpfCnpj.Item = tcInfDpsOrig.Prestador.CpfCnpj.Item;
                tcInfDpsDest.Prestador.InscricaoMunicipal = tcInfDpsOrig.Prestador.InscricaoMunicipal;

                tcInfDpsDest.Tomador = new nfse_digifred.tcDadosTomador();
                nfse_digifred.tcDadosTomador tcTomadorDest = tcInfDpsDest.Tomador;
                nfsetipos.tcDadosTomador tcTomadorOrig = tcInfDpsOrig.Tomador;
                // IdentificacaoTomador is created only when the common tomador has one. The
                // Tomador object itself is not checked, so a null tomador throws at this point.
                if (tcTomadorOrig.IdentificacaoTomador != null)
                {
                    tcTomadorDest.IdentificacaoTomador = new nfse_digifred.tcIdentificacaoTomador();
                    if (tcTomadorOrig.IdentificacaoTomador.CpfCnpj != null)
                    {
                        tcTomadorDest.IdentificacaoTomador.CpfCnpj = new nfse_digifred.tcCpfCnpj();
                        tcTomadorDest.IdentificacaoTomador.CpfCnpj.ItemElementName = (tcTomadorOrig.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? nfse_digifred.ItemChoiceType.Cnpj : nfse_digifred.ItemChoiceType.Cpf;
                        tcTomadorDest.IdentificacaoTomador.CpfCnpj.Item = tcTomadorOrig.IdentificacaoTomador.CpfCnpj.Item;
                    }

                    // The tomador's InscricaoMunicipal is sent only when it has an address whose
                    // municipality equals the prestador's.
                    if (tcTomadorOrig.Endereco != null && envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio == tcTomadorOrig.Endereco.CodigoMunicipio)
                        tcTomadorDest.IdentificacaoTomador.InscricaoMunicipal = tcTomadorOrig.IdentificacaoTomador.InscricaoMunicipal;
                }
                tcTomadorDest.RazaoSocial = tcTomadorOrig.RazaoSocial;


                // Aqui só vai codigo de pais quando houver
                if (origTcDadosServico.ExigibilidadeISS == 4)
                {
                    if (origEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.CodigoPais != null)
                        tcServicoDest.CodigoPais = origEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.CodigoPais;
                }

                if (tcTomadorOrig.Endereco != null)
                {
                    tcTomadorDest.Endereco = new nfse_digifred.tcEndereco();
                    tcTomadorDest.Endereco.Endereco = tcTomadorOrig.Endereco.Endereco;
                    tcTomadorDest.Endereco.Numero = tcTomadorOrig.Endereco.Numero;
                    tcTomadorDest.Endereco.Complemento = tcTomadorOrig.Endereco.Complemento;
                    tcTomadorDest.Endereco.Bairro = tcTomadorOrig.Endereco.Bairro;
                    tcTomadorDest.Endereco.CodigoMunicipioSpecified = tcTomadorOrig.Endereco.CodigoMunicipioSpecified;
                    
                    tcTomadorDest.Endereco.CodigoMunicipio = tcTomadorOrig.Endereco.CodigoMunicipio;
                    tcTomadorDest.Endereco.Uf = tcTomadorOrig.Endereco.Uf;

                    // The tomador's address gets its own CodigoPais only when the service
                    // CodigoPais was set above and, after trimming, is not "1058". A service
                    // CodigoPais of " 1058 " therefore sends no country, while any other non-null
                    // value sends the tomador's.
                    if (tcServicoDest.CodigoPais != null)
                    {
                        if (!tcServicoDest.CodigoPais.Trim().Equals("1058"))
                        {
                            tcTomadorDest.Endereco.CodigoPais = tcTomadorOrig.Endereco.CodigoPais;
                            tcTomadorDest.Endereco.CodigoPaisSpecified = true;
                        }
                    }
                    
                    tcTomadorDest.Endereco.Cep = tcTomadorOrig.Endereco.Cep;
                }
                
                if (tcTomadorOrig.Contato != null)
                {
                    tcTomadorDest.Contato = new nfse_digifred.tcContato();
                    tcTomadorDest.Contato.Telefone = tcTomadorOrig.Contato.Telefone;

                    // Para abrasf, só pode mandar telefone fixo ou celular, sem o 0 antes do DDD
                    if (tcTomadorDest.Contato.Telefone != null && tcTomadorDest.Contato.Telefone.StartsWith("0"))
                        tcTomadorDest.Contato.Telefone = tcTomadorDest.Contato.Telefone.Substring(1);

                    tcTomadorDest.Contato.Email = tcTomadorOrig.Contato.Email;
                }
                // No intermediary is sent, whatever the common request contains.
                tcInfDpsDest.Intermediario = null;
            }
            return destEnvio;
        }

        /// <summary>
        /// Maps a typed send reply to the common type using its choice element name. NumeroLote
        /// fills three Items through ConverteNumeroLote, and ListaMensagemRetorno fills one list
        /// through ConverteListaMensagemRetorno. Any other choice returns the object with Items
        /// still null.
        /// </summary>
        private nfsetipos.EnviarLoteRpsResposta ConverteEnviarLoteRpsResposta(nfse_digifred.EnviarLoteRpsResposta orig, string resp)
        {
            nfsetipos.EnviarLoteRpsResposta dest = new nfsetipos.EnviarLoteRpsResposta();
            if (orig.ItemElementName == nfse_digifred.ItemChoiceType2.NumeroLote)
            {
                // Both arrays are allocated here because ConverteNumeroLote writes into Items by
                // index and only recreates ItemsElementName.
                dest.Items = new object[3];
                dest.ItemsElementName = new nfsetipos.ItemsChoiceType3[3];

                ConverteNumeroLote(resp, dest);
            }
            else if (orig.ItemElementName == nfse_digifred.ItemChoiceType2.ListaMensagemRetorno)
            {
                dest.Items = new object[1];
                dest.ItemsElementName = new nfsetipos.ItemsChoiceType3[1];
                dest.ItemsElementName[0] = nfsetipos.ItemsChoiceType3.ListaMensagemRetorno;
                // The list object is created first because ConverteListaMensagemRetorno only fills
                // its MensagemRetorno array.
                dest.Items[0] = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno(resp, (nfsetipos.ListaMensagemRetorno)dest.Items[0]);
            }
            return dest;
        }

        /// <summary>
        /// Copies the prestador identification and the protocol. orig.Prestador and its CpfCnpj
        /// must not be null.
        /// </summary>
        public nfse_digifred.ConsultarLoteRpsEnvio ConverteConsultarLoteRpsEnvio(nfsetipos.ConsultarLoteRpsEnvio orig)
        {
            nfse_digifred.ConsultarLoteRpsEnvio dest = new nfse_digifred.ConsultarLoteRpsEnvio();
            dest.Prestador = new nfse_digifred.tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new nfse_digifred.tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = (orig.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? nfse_digifred.ItemChoiceType.Cnpj : nfse_digifred.ItemChoiceType.Cpf;
            dest.Prestador.CpfCnpj.Item = orig.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
            dest.Protocolo = orig.Protocolo;
            return dest;
        }

        /// <summary>
        /// Chooses a branch by the runtime type of orig.Item. Message lists set Situacao from the
        /// E178 check, lote-level messages force Situacao 3, and a ListaNfse keeps the reply's
        /// Situacao and converts each CompNfse. A null Item throws NullReferenceException on the
        /// first GetType. The two if-blocks are independent, so a message reply also goes through
        /// the second block's type tests, which do not match it.
        /// </summary>
        public nfsetipos.ConsultarLoteRpsResposta ConverteConsultarLoteRpsResposta(nfse_digifred.ConsultarLoteRpsResposta orig, string resp)
        {
            nfsetipos.ConsultarLoteRpsResposta dest = new nfsetipos.ConsultarLoteRpsResposta();
            // Copied first so the ListaNfse branch keeps the service's value. Both message
            // branches overwrite it.
            dest.Situacao = orig.Situacao;
            // Either type can arrive as the Item of a message reply, and both take this branch.
            if (orig.Item.GetType() == typeof(nfse_digifred.ListaMensagemRetorno) ||
                 orig.Item.GetType() == typeof(nfse_digifred.tcMensagemRetorno[]))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                // Situacao becomes 2 only if sit was set to 2 by the conversion just below;
                // otherwise it becomes 3. ConverteListaMensagemRetorno must run before the check
                // so that an E178 in this reply counts.
                sit = 3;
                ConverteListaMensagemRetorno(resp, (nfsetipos.ListaMensagemRetorno)dest.Item);
                if (sit == 2)
                    dest.Situacao = sit;
                else
                    dest.Situacao = 3;
            }

            // Lote-level messages are rebuilt by pairing each IdentificacaoRps with the Codigo and
            // Mensagem at the same position. The RPS identification is not kept in the result.
            if (orig.Item.GetType() == typeof(nfse_digifred.tcMensagemRetornoLote[]))
            {
                // Situacao is set to 3 here without consulting sit.
                dest.Situacao = 3;
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetornoLoteParaMsgRetorno(resp, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }
            else if (orig.Item.GetType() == typeof(nfse_digifred.ConsultarLoteRpsRespostaListaNfse))
            {
                // The list has one entry per service CompNfse. Each gets versao "2.00" and is
                // converted by ConverteNfse, which reads the local configuration file for every
                // entry. A null CompNfse array throws.
                dest.Item = new nfsetipos.ConsultarLoteRpsRespostaListaNfse();

                nfse_digifred.ConsultarLoteRpsRespostaListaNfse origCompNfse = (nfse_digifred.ConsultarLoteRpsRespostaListaNfse)orig.Item;
                nfsetipos.tcCompNfse[] lista = new nfsetipos.tcCompNfse[origCompNfse.CompNfse.Length];
                for (int i = 0; i < lista.Length; i++)
                {
                    lista[i] = new nfsetipos.tcCompNfse();
                    lista[i].Nfse = new nfsetipos.tcNfse();
                    lista[i].Nfse.versao = "2.00";
                    lista[i].Nfse.InfNfse = new nfsetipos.tcInfNfse();
                    nfse_digifred.tcInfNfse origInfNfse = origCompNfse.CompNfse[i].Nfse.InfNfse;
                    nfsetipos.tcInfNfse destInfNfse = lista[i].Nfse.InfNfse;
                    ConverteNfse(origInfNfse, destInfNfse);
                }
                ((nfsetipos.ConsultarLoteRpsRespostaListaNfse)dest.Item).CompNfse = lista;
            }
            return dest;
        }

        /// <summary>
        /// Copies the prestador and the RPS key (Numero, Serie, Tipo) unchanged. Numero is not
        /// normalized here, unlike in ConverteEnviarLoteRpsSincronoEnvio.
        /// </summary>
        public nfse_digifred.ConsultarNfseRpsEnvio ConverteConsultarNfseRpsEnvio(nfsetipos.ConsultarNfseRpsEnvio orig)
        {
            nfse_digifred.ConsultarNfseRpsEnvio dest = new nfse_digifred.ConsultarNfseRpsEnvio();
            dest.Prestador = new nfse_digifred.tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new nfse_digifred.tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = (orig.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? nfse_digifred.ItemChoiceType.Cnpj : nfse_digifred.ItemChoiceType.Cpf;
            dest.Prestador.CpfCnpj.Item = orig.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
            dest.IdentificacaoRps = new nfse_digifred.tcIdentificacaoRps();
            dest.IdentificacaoRps.Numero = orig.IdentificacaoRps.Numero;
            dest.IdentificacaoRps.Serie = orig.IdentificacaoRps.Serie;
            dest.IdentificacaoRps.Tipo = orig.IdentificacaoRps.Tipo;
            return dest;
        }
        /// <summary>
        /// Handles two reply shapes: a message array, read again from the raw text, or a single
        /// CompNfse converted through ConverteNfse. Other Item types leave dest.Item null, and a
        /// null Item throws. An E178 here sets sit to 2, which ConverteConsultarLoteRpsResposta
        /// resets before its own check.
        /// </summary>
        public nfsetipos.ConsultarNfseRpsResposta ConverteConsultarNfseRpsResposta(nfse_digifred.ConsultarNfseRpsResposta orig, string resp)
        {
            nfsetipos.ConsultarNfseRpsResposta dest = new nfsetipos.ConsultarNfseRpsResposta();
            if (orig.Item.GetType() == typeof(nfse_digifred.tcMensagemRetorno[]))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno(resp, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }
            if (orig.Item.GetType() == typeof(nfse_digifred.tcCompNfse))
            {
                nfsetipos.tcCompNfse compNfse = new nfsetipos.tcCompNfse();
                compNfse.Nfse = new nfsetipos.tcNfse();
                compNfse.Nfse.InfNfse = new nfsetipos.tcInfNfse();
                nfse_digifred.tcInfNfse origInfNfse = ((nfse_digifred.tcCompNfse)orig.Item).Nfse.InfNfse;
                nfsetipos.tcInfNfse destInfNfse = compNfse.Nfse.InfNfse;
                ConverteNfse(origInfNfse, destInfNfse);
                dest.Item = compNfse;
            }
            return dest;
        }

        /// <summary>
        /// Builds the range query from the prestador, the first and last NFS-e numbers and the page
        /// number, all copied as given.
        /// </summary>
        public nfse_digifred.ConsultarNfseFaixaEnvio ConverteConsultarNfseEnvio(nfsetipos.ConsultarNfseFaixaEnvio orig)
        {
            nfse_digifred.ConsultarNfseFaixaEnvio dest = new nfse_digifred.ConsultarNfseFaixaEnvio();
            dest.Prestador = new nfse_digifred.tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new nfse_digifred.tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = (orig.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? nfse_digifred.ItemChoiceType.Cnpj : nfse_digifred.ItemChoiceType.Cpf;
            dest.Prestador.CpfCnpj.Item = orig.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
            dest.Faixa = new nfse_digifred.ConsultarNfseFaixaEnvioFaixa();
            dest.Faixa.NumeroNfseInicial = orig.Faixa.NumeroNfseInicial;
            dest.Faixa.NumeroNfseFinal = orig.Faixa.NumeroNfseFinal;
            dest.Pagina = orig.Pagina;
            return dest;
        }

        /// <summary>
        /// Uses the same dispatch as the lote query but without any Situacao. Messages are read
        /// again from the raw text, and a ListaNfse becomes CompNfse entries with versao "2.00",
        /// each converted by ConverteNfse.
        /// </summary>
        public nfsetipos.ConsultarNfseFaixaResposta ConverteConsultarNfseResposta(nfse_digifred.ConsultarNfseFaixaResposta orig, string resp)
        {
            nfsetipos.ConsultarNfseFaixaResposta dest = new nfsetipos.ConsultarNfseFaixaResposta();
            if (orig.Item.GetType() == typeof(nfse_digifred.tcMensagemRetorno[]))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno(resp, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }
            if (orig.Item.GetType() == typeof(nfse_digifred.ConsultarNfseFaixaRespostaListaNfse))
            {
                dest.Item = new nfsetipos.ConsultarNfseFaixaRespostaListaNfse();

                nfse_digifred.ConsultarNfseFaixaRespostaListaNfse origCompNfse = (nfse_digifred.ConsultarNfseFaixaRespostaListaNfse)orig.Item;
                nfsetipos.tcCompNfse[] lista = new nfsetipos.tcCompNfse[origCompNfse.CompNfse.Length];
                for (int i = 0; i < lista.Length; i++)
                {
                    lista[i] = new nfsetipos.tcCompNfse();
                    lista[i].Nfse = new nfsetipos.tcNfse();
                    lista[i].Nfse.versao = "2.00";
                    lista[i].Nfse.InfNfse = new nfsetipos.tcInfNfse();
                    nfse_digifred.tcInfNfse origInfNfse = origCompNfse.CompNfse[i].Nfse.InfNfse;
                    nfsetipos.tcInfNfse destInfNfse = lista[i].Nfse.InfNfse;
                    ConverteNfse(origInfNfse, destInfNfse);
                }
                ((nfsetipos.ConsultarNfseFaixaRespostaListaNfse)dest.Item).CompNfse = lista;
            }
            return dest;
        }

        /// <summary>
        /// Builds the cancellation request. The Id loses its colons, since AssinaXML references it,
        /// and the NFS-e identification is copied. CodigoCancelamento is always 2 and flagged as
        /// specified, whatever the common request held; MontaRetCancelamento falls back to the same
        /// 2 when a reply omits it.
        /// </summary>
        public nfse_digifred.CancelarNfseEnvio ConverteCancelarNfseEnvio(nfsetipos.CancelarNfseEnvio orig)
        {
            nfse_digifred.CancelarNfseEnvio dest = new nfse_digifred.CancelarNfseEnvio();
            dest.Pedido = new nfse_digifred.tcPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento = new nfse_digifred.tcInfPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento.Id = orig.Pedido.InfPedidoCancelamento.Id;
            if (dest.Pedido.InfPedidoCancelamento.Id.Contains(":"))
                dest.Pedido.InfPedidoCancelamento.Id = dest.Pedido.InfPedidoCancelamento.Id.Replace(":", "");
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfse_digifred.tcIdentificacaoNfse();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new nfse_digifred.tcCpfCnpj();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = (orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? nfse_digifred.ItemChoiceType.Cnpj : nfse_digifred.ItemChoiceType.Cpf;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
            dest.Pedido.InfPedidoCancelamento.CodigoCancelamento = 2;
            dest.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;
            return dest;
        }

        /// <summary>
        /// Maps a typed cancel reply. Messages are read again from the raw text. For a cancellation
        /// array, only the first element's Confirmacao is used, wrapped as a single
        /// NfseCancelamento with versao "2.00".
        /// </summary>
        public nfsetipos.CancelarNfseResposta ConverteCancelarNfseResposta(nfse_digifred.CancelarNfseResposta orig, string resp)
        {
            nfsetipos.CancelarNfseResposta dest = new nfsetipos.CancelarNfseResposta();
            if (orig.Item.GetType() == typeof(nfse_digifred.tcMensagemRetorno[]))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno(resp, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }
            if (orig.Item.GetType() == typeof(nfse_digifred.tcCancelamentoNfse[]))
            {
                // Only index 0 is read: an empty array throws IndexOutOfRangeException, and
                // further entries are not converted.
                nfse_digifred.tcConfirmacaoCancelamento origConfCancelamento = ((nfse_digifred.tcCancelamentoNfse[])orig.Item)[0].Confirmacao;
                nfsetipos.RetCancelamento destCancelamentoNfse = new nfsetipos.RetCancelamento();

                destCancelamentoNfse.NfseCancelamento = new nfsetipos.tcCancelamentoNfse[1];
                destCancelamentoNfse.NfseCancelamento[0] = new nfsetipos.tcCancelamentoNfse();
                destCancelamentoNfse.NfseCancelamento[0].versao = "2.00";

                nfsetipos.tcConfirmacaoCancelamento destConfCancelamento = new nfsetipos.tcConfirmacaoCancelamento();
                // The pedido is copied only when both Pedido and InfPedidoCancelamento exist.
                // DataHora is copied in every case.
                if (origConfCancelamento.Pedido != null && origConfCancelamento.Pedido.InfPedidoCancelamento != null)
                {
                    destConfCancelamento.Pedido = new nfsetipos.tcPedidoCancelamento();
                    destConfCancelamento.Pedido.InfPedidoCancelamento = new nfsetipos.tcInfPedidoCancelamento();
                    nfsetipos.tcInfPedidoCancelamento destInfPedCancelamento = destConfCancelamento.Pedido.InfPedidoCancelamento;
                    nfse_digifred.tcInfPedidoCancelamento origInfPedCancelamento = origConfCancelamento.Pedido.InfPedidoCancelamento;

                    destInfPedCancelamento.Id = origInfPedCancelamento.Id;
                    destInfPedCancelamento.CodigoCancelamento = origInfPedCancelamento.CodigoCancelamento;
                    destInfPedCancelamento.CodigoCancelamentoSpecified = true;

                    if (origInfPedCancelamento.IdentificacaoNfse != null)
                    {
                        destInfPedCancelamento.IdentificacaoNfse = new nfsetipos.tcIdentificacaoNfse();
                        if (origInfPedCancelamento.IdentificacaoNfse.CpfCnpj != null)
                        {
                            destInfPedCancelamento.IdentificacaoNfse.CpfCnpj = new nfsetipos.tcCpfCnpj();
                            // The document is always labelled Cnpj here, even when the service
                            // value came from a Cpf choice.
                            destInfPedCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
                            destInfPedCancelamento.IdentificacaoNfse.CpfCnpj.Item = origInfPedCancelamento.IdentificacaoNfse.CpfCnpj.Item;
                        }
                        destInfPedCancelamento.IdentificacaoNfse.InscricaoMunicipal = origInfPedCancelamento.IdentificacaoNfse.InscricaoMunicipal;
                        destInfPedCancelamento.IdentificacaoNfse.CodigoMunicipio = origInfPedCancelamento.IdentificacaoNfse.CodigoMunicipio;
                        destInfPedCancelamento.IdentificacaoNfse.Numero = origInfPedCancelamento.IdentificacaoNfse.Numero;
                    }
                }

                destConfCancelamento.DataHora = origConfCancelamento.DataHora;
                destCancelamentoNfse.NfseCancelamento[0].Confirmacao = destConfCancelamento;

                dest.Item = destCancelamentoNfse;
            }
            return dest;
        }

        /// <summary>
        /// Rebuilds messages from the raw reply text rather than the typed object. Every
        /// MensagemRetorno at any depth is read by child position: Codigo, Mensagem, then an
        /// optional Correcao. XmlDocument drops whitespace-only text nodes by default, so indented
        /// replies still index correctly. A node with fewer than two children throws
        /// NullReferenceException, because the child list returns null past its end. Null or empty
        /// text leaves dest.MensagemRetorno null.
        /// </summary>
        private void ConverteListaMensagemRetorno(string resp, nfsetipos.ListaMensagemRetorno dest)
        {
            if (resp == null || resp == "")
                return;

            System.Xml.XmlDocument xDoc = new System.Xml.XmlDocument();
            xDoc.XmlResolver = null;
            xDoc.LoadXml(resp);
            XmlNodeList NodeMensagemRetorno = xDoc.GetElementsByTagName("MensagemRetorno", "*");
            // Sized to the number of nodes found, so a reply without any MensagemRetorno gives an
            // empty array rather than null.
            dest.MensagemRetorno = new nfsetipos.tcMensagemRetorno[NodeMensagemRetorno.Count];

            for (int i = 0; i < NodeMensagemRetorno.Count; i++)
            {
                XmlNode CurNode = NodeMensagemRetorno[i];
                dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetorno();
                dest.MensagemRetorno[i].Codigo = CurNode.ChildNodes[0].InnerText;
                dest.MensagemRetorno[i].Mensagem = CurNode.ChildNodes[1].InnerText;
                // A node with only two children leaves Correcao null, because the null-conditional
                // skips InnerText.
                dest.MensagemRetorno[i].Correcao = CurNode.ChildNodes[2]?.InnerText;
                // The comparison is exact and case-sensitive, so "e178" or " E178" with spaces
                // does not change sit.
                if (dest.MensagemRetorno[i].Codigo == "E178")
                {
                    sit = 2;
                }
            }
        }

        /// <summary>
        /// Fills the three success Items of an EnviarLoteRpsResposta from the raw reply. dest.Items
        /// must already hold at least three slots, since only ItemsElementName is recreated here.
        /// NumeroLote and Protocolo come from the first matching element at any depth; if either is
        /// absent, nodeList[0] is null and the method throws.
        /// </summary>
        private void ConverteNumeroLote(string resp, nfsetipos.EnviarLoteRpsResposta dest)
        {
            if (resp == null || resp == "")
                return;

            System.Xml.XmlDocument xDoc = new System.Xml.XmlDocument();
            xDoc.XmlResolver = null;
            xDoc.LoadXml(resp);
            dest.ItemsElementName = new nfsetipos.ItemsChoiceType3[3];
            XmlNodeList nodeList = xDoc.GetElementsByTagName("DataRecebimento", "*");
            dest.ItemsElementName[0] = nfsetipos.ItemsChoiceType3.DataRecebimento;
            dest.Items[0] = System.DateTime.Now;
            nodeList = xDoc.GetElementsByTagName("NumeroLote", "*");
            dest.ItemsElementName[1] = nfsetipos.ItemsChoiceType3.NumeroLote;
            dest.Items[1] = nodeList[0].InnerText;
            nodeList = xDoc.GetElementsByTagName("Protocolo", "*");
            dest.ItemsElementName[2] = nfsetipos.ItemsChoiceType3.Protocolo;
            dest.Items[2] = nodeList[0].InnerText;
        }

        /// <summary>
        /// Builds lote messages by position: the i-th IdentificacaoRps is paired with the i-th
        /// Codigo and the i-th Mensagem found anywhere in the reply. For example, RPS 10 and 11
        /// with codes E1 and E2 give (10, E1) and (11, E2). Fewer Codigo or Mensagem elements than
        /// IdentificacaoRps make a lookup null and the method throw. Codigo elements elsewhere in
        /// the reply shift the pairing.
        /// </summary>
        private void ConverteListaMensagemRetornoLote(string resp, nfsetipos.ListaMensagemRetornoLote dest)
        {
            if (resp == null || resp == "")
                return;

            System.Xml.XmlDocument xDoc = new System.Xml.XmlDocument();
            xDoc.XmlResolver = null;
            xDoc.LoadXml(resp);
            XmlNodeList NodeMensagemRetornoLote = xDoc.GetElementsByTagName("IdentificacaoRps", "*");

            XmlNodeList codigo = xDoc.GetElementsByTagName("Codigo", "*");
            XmlNodeList mensagem = xDoc.GetElementsByTagName("Mensagem", "*");
            dest.MensagemRetorno = new nfsetipos.tcMensagemRetornoLote[NodeMensagemRetornoLote.Count];

            for (int i = 0; i < NodeMensagemRetornoLote.Count; i++)
            {
                XmlNode CurNode = NodeMensagemRetornoLote[i];
                XmlNode NodeCodigo = codigo[i];
                XmlNode NodeMensagem = mensagem[i];
                
                dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetornoLote();
                dest.MensagemRetorno[i].IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
                dest.MensagemRetorno[i].IdentificacaoRps.Numero = CurNode.ChildNodes[0].InnerText;
                dest.MensagemRetorno[i].IdentificacaoRps.Serie = CurNode.ChildNodes[1].InnerText;
                // Numero, Serie and Tipo are read as the first three children, in that order. Tipo
                // must parse as an sbyte: "A" throws FormatException, and "300" throws
                // OverflowException.
                dest.MensagemRetorno[i].IdentificacaoRps.Tipo = Convert.ToSByte(CurNode.ChildNodes[2].InnerText);
                dest.MensagemRetorno[i].Codigo = NodeCodigo.InnerText;
                dest.MensagemRetorno[i].Mensagem = NodeMensagem.InnerText;

            }
        }

        /// <summary>
        /// Uses the same positional pairing as ConverteListaMensagemRetornoLote but fills plain
        /// messages for a ListaMensagemRetorno. The count comes from the IdentificacaoRps elements,
        /// and each entry gets the Codigo and Mensagem at the same index, with no Correcao. A reply
        /// with messages but no IdentificacaoRps gives an empty array.
        /// </summary>
        private void ConverteListaMensagemRetornoLoteParaMsgRetorno(string resp, nfsetipos.ListaMensagemRetorno dest)
        {
            if (resp == null || resp == "")
                return;

            System.Xml.XmlDocument xDoc = new System.Xml.XmlDocument();
            xDoc.XmlResolver = null;
            xDoc.LoadXml(resp);
            XmlNodeList NodeMensagemRetornoLote = xDoc.GetElementsByTagName("IdentificacaoRps", "*");

            XmlNodeList codigo = xDoc.GetElementsByTagName("Codigo", "*");
            XmlNodeList mensagem = xDoc.GetElementsByTagName("Mensagem", "*");
            dest.MensagemRetorno = new nfsetipos.tcMensagemRetorno[NodeMensagemRetornoLote.Count];

            for (int i = 0; i < NodeMensagemRetornoLote.Count; i++)
            {
                XmlNode curNode = NodeMensagemRetornoLote[i];
                XmlNode nodeCodigo = codigo[i];
                XmlNode nodeMensagem = mensagem[i];
                
                dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetorno();
                dest.MensagemRetorno[i].Codigo = nodeCodigo.InnerText;
                dest.MensagemRetorno[i].Mensagem = nodeMensagem.InnerText;
            }
        }

        /// <summary>
        /// Copies one NFS-e from the service type to the common type. The number is reformatted
        /// through retornaNumeroNfse unless the local configuration has numeroNotaPrefeitura "s"
        /// for the prestador's document. Some values are fixed rather than copied: Rps.Status is 1,
        /// and NfseSubstituida, OutrasInformacoes, Intermediario and ConstrucaoCivil are null.
        /// </summary>
        private void ConverteNfse(nfse_digifred.tcInfNfse nfseOrig, nfsetipos.tcInfNfse nfseDest)
        {
            nfseDest.Id = nfseOrig.Id;
            // Reading the prestador document requires the declaration, its Prestador and CpfCnpj
            // before anything else is converted. The configuration file is read from disk on every
            // call.
            if (!CarregaParamNumeroNotaPrefeitura(nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.Item))
            {
                // Without the flag, a long number is shortened: "998800001234" becomes "00001234"
                // and then "1234". With the flag, the service number is kept as sent.
                nfseDest.Numero = retornaNumeroNfse(nfseOrig.Numero);
            }
            else
                nfseDest.Numero = nfseOrig.Numero;
            nfseDest.CodigoVerificacao = nfseOrig.CodigoVerificacao;
            nfseDest.DataEmissao = nfseOrig.DataEmissao;
            nfseDest.NfseSubstituida = null;
            nfseDest.OutrasInformacoes = null;

            // Copied only when the service sent ValoresNfse. Each Specified flag travels with its
            // value.
            if (nfseOrig.ValoresNfse != null)
            {
                nfseDest.ValoresNfse = new nfsetipos.tcValoresNfse();
                nfseDest.ValoresNfse.BaseCalculo = nfseOrig.ValoresNfse.BaseCalculo;
                nfseDest.ValoresNfse.BaseCalculoSpecified = nfseOrig.ValoresNfse.BaseCalculoSpecified;
                nfseDest.ValoresNfse.Aliquota = nfseOrig.ValoresNfse.Aliquota;
                nfseDest.ValoresNfse.AliquotaSpecified = nfseOrig.ValoresNfse.AliquotaSpecified;
                nfseDest.ValoresNfse.ValorIss = nfseOrig.ValoresNfse.ValorIss;
                nfseDest.ValoresNfse.ValorIssSpecified = nfseOrig.ValoresNfse.ValorIssSpecified;
                nfseDest.ValoresNfse.ValorLiquidoNfse = nfseOrig.ValoresNfse.ValorLiquidoNfse;
            }
            nfseDest.ValorCredito = nfseOrig.ValorCredito;
            nfseDest.ValorCreditoSpecified = nfseOrig.ValorCreditoSpecified;
            if (nfseOrig.EnderecoPrestadorServico != null)
            {
                nfseDest.EnderecoPrestadorServico = new nfsetipos.tcEndereco();
                nfseDest.EnderecoPrestadorServico.Endereco = nfseOrig.EnderecoPrestadorServico.Endereco;
                nfseDest.EnderecoPrestadorServico.Numero = nfseOrig.EnderecoPrestadorServico.Numero;
                nfseDest.EnderecoPrestadorServico.Complemento = nfseOrig.EnderecoPrestadorServico.Complemento;
                nfseDest.EnderecoPrestadorServico.Bairro = nfseOrig.EnderecoPrestadorServico.Bairro;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipioSpecified = nfseOrig.EnderecoPrestadorServico.CodigoMunicipioSpecified;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipio = nfseOrig.EnderecoPrestadorServico.CodigoMunicipio;
                nfseDest.EnderecoPrestadorServico.Uf = nfseOrig.EnderecoPrestadorServico.Uf;
                nfseDest.EnderecoPrestadorServico.CodigoPais = nfseOrig.EnderecoPrestadorServico.CodigoPais;
                nfseDest.EnderecoPrestadorServico.CodigoPaisSpecified = nfseOrig.EnderecoPrestadorServico.CodigoPaisSpecified;
                nfseDest.EnderecoPrestadorServico.Cep = nfseOrig.EnderecoPrestadorServico.Cep;
            }
            if (nfseOrig.OrgaoGerador != null)
            {
                nfseDest.OrgaoGerador = new nfsetipos.tcIdentificacaoOrgaoGerador();
                nfseDest.OrgaoGerador.CodigoMunicipio = nfseOrig.OrgaoGerador.CodigoMunicipio;
                nfseDest.OrgaoGerador.Uf = nfseOrig.OrgaoGerador.Uf;
            }

            if (nfseOrig.DeclaracaoPrestacaoServico == null)
                return;

            // The declaration's Rps is read without a null check, so it must be present whenever
            // the declaration is.
            nfseDest.DeclaracaoPrestacaoServico = new nfsetipos.tcDeclaracaoPrestacaoServico();
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = new nfsetipos.tcInfDeclaracaoPrestacaoServico();
            nfsetipos.tcInfDeclaracaoPrestacaoServico destinf = nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;
            nfse_digifred.tcInfDeclaracaoPrestacaoServico originf = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;

            destinf.Rps = new nfsetipos.tcInfRps();
            destinf.Rps.IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
            destinf.Rps.IdentificacaoRps.Numero = originf.Rps.IdentificacaoRps.Numero;
            destinf.Rps.IdentificacaoRps.Serie = originf.Rps.IdentificacaoRps.Serie;
            destinf.Rps.IdentificacaoRps.Tipo = originf.Rps.IdentificacaoRps.Tipo;
            destinf.Rps.DataEmissao = originf.Rps.DataEmissao;
            // Status is always 1 in the result, whatever the service reported.
            destinf.Rps.Status = 1;
            destinf.Rps.RpsSubstituido = null;

            destinf.Competencia = originf.Competencia;

            // Servico and its Valores are converted only when present. Every Specified flag is
            // copied together with its value, so optional amounts the service left out stay
            // absent.
            if (originf.Servico != null)
            {
                destinf.Servico = new nfsetipos.tcDadosServico();
                nfse_digifred.tcDadosServico origservico = originf.Servico;
                nfsetipos.tcDadosServico destservico = destinf.Servico;

                if (origservico.Valores != null)
                {
                    destinf.Servico.Valores = new nfsetipos.tcValoresDeclaracaoServico();
                    nfse_digifred.tcValoresDeclaracaoServico origvalores = origservico.Valores;
                    nfsetipos.tcValoresDeclaracaoServico destvalores = destservico.Valores;

                    destvalores.ValorServicos = origvalores.ValorServicos;
                    destvalores.ValorDeducoesSpecified = origvalores.ValorDeducoesSpecified;
                    destvalores.ValorDeducoes = origvalores.ValorDeducoes;
                    destvalores.ValorPisSpecified = origvalores.ValorPisSpecified;
                    destvalores.ValorPis = origvalores.ValorPis;
                    destvalores.ValorCofinsSpecified = origvalores.ValorCofinsSpecified;
                    destvalores.ValorCofins = origvalores.ValorCofins;
                    destvalores.ValorInssSpecified = origvalores.ValorInssSpecified;
                    destvalores.ValorInss = origvalores.ValorInss;
                    destvalores.ValorIrSpecified = origvalores.ValorIrSpecified;
                    destvalores.ValorIr = origvalores.ValorIr;
                    destvalores.ValorCsllSpecified = origvalores.ValorCsllSpecified;
                    destvalores.ValorCsll = origvalores.ValorCsll;
                    destvalores.OutrasRetencoesSpecified = origvalores.OutrasRetencoesSpecified;
                    destvalores.OutrasRetencoes = origvalores.OutrasRetencoes;
                    destvalores.ValorIssSpecified = origvalores.ValorIssSpecified;
                    destvalores.ValorIss = origvalores.ValorIss;
                    destvalores.AliquotaSpecified = origvalores.AliquotaSpecified;
                    destvalores.Aliquota = origvalores.Aliquota;
                    destvalores.DescontoIncondicionadoSpecified = origvalores.DescontoIncondicionadoSpecified;
                    destvalores.DescontoIncondicionado = origvalores.DescontoIncondicionado;
                    destvalores.DescontoCondicionadoSpecified = origvalores.DescontoCondicionadoSpecified;
                    destvalores.DescontoCondicionado = origvalores.DescontoCondicionado;
                }
                destservico.IssRetido = origservico.IssRetido;
                destservico.ResponsavelRetencaoSpecified = origservico.ResponsavelRetencaoSpecified;
                destservico.ResponsavelRetencao = origservico.ResponsavelRetencao;
                destservico.ItemListaServico = origservico.ItemListaServico;
                destservico.CodigoCnaeSpecified = origservico.CodigoCnaeSpecified;
                destservico.CodigoCnae = origservico.CodigoCnae;
                destservico.CodigoTributacaoMunicipio = origservico.CodigoTributacaoMunicipio;
                destservico.Discriminacao = origservico.Discriminacao;
                destservico.CodigoMunicipio = origservico.CodigoMunicipio;
                destservico.CodigoPais = origservico.CodigoPais;
                destservico.ExigibilidadeISS = origservico.ExigibilidadeISS;
                destservico.MunicipioIncidenciaSpecified = origservico.MunicipioIncidenciaSpecified;
                destservico.MunicipioIncidencia = origservico.MunicipioIncidencia;
                destservico.NumeroProcesso = origservico.NumeroProcesso;
            }

            if (originf.Prestador != null)
            {
                destinf.Prestador = new nfsetipos.tcIdentificacaoPrestador();
                destinf.Prestador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                // The prestador is always labelled Cnpj, whatever choice the service used.
                destinf.Prestador.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
                destinf.Prestador.CpfCnpj.Item = originf.Prestador.CpfCnpj.Item;
                destinf.Prestador.InscricaoMunicipal = originf.Prestador.InscricaoMunicipal;
            }

            if (originf.Tomador != null)
            {
                destinf.Tomador = new nfsetipos.tcDadosTomador();
                destinf.Tomador.IdentificacaoTomador = new nfsetipos.tcIdentificacaoTomador();
                destinf.Tomador.IdentificacaoTomador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                // The tomador keeps its Cpf/Cnpj choice, unlike the prestador.
                // IdentificacaoTomador and its CpfCnpj must be present whenever Tomador is.
                destinf.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = (originf.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfse_digifred.ItemChoiceType.Cnpj) ? nfsetipos.ItemChoiceType.Cnpj : nfsetipos.ItemChoiceType.Cpf;
                destinf.Tomador.IdentificacaoTomador.CpfCnpj.Item = originf.Tomador.IdentificacaoTomador.CpfCnpj.Item;
                destinf.Tomador.IdentificacaoTomador.InscricaoMunicipal = originf.Tomador.IdentificacaoTomador.InscricaoMunicipal;
                destinf.Tomador.RazaoSocial = originf.Tomador.RazaoSocial;
                if (originf.Tomador.Endereco != null)
                {
                    destinf.Tomador.Endereco = new nfsetipos.tcEndereco();
                    destinf.Tomador.Endereco.Endereco = originf.Tomador.Endereco.Endereco;
                    destinf.Tomador.Endereco.Numero = originf.Tomador.Endereco.Numero;
                    destinf.Tomador.Endereco.Complemento = originf.Tomador.Endereco.Complemento;
                    destinf.Tomador.Endereco.Bairro = originf.Tomador.Endereco.Bairro;
                    destinf.Tomador.Endereco.CodigoMunicipioSpecified = originf.Tomador.Endereco.CodigoMunicipioSpecified;
                    destinf.Tomador.Endereco.CodigoMunicipio = originf.Tomador.Endereco.CodigoMunicipio;
                    destinf.Tomador.Endereco.Uf = originf.Tomador.Endereco.Uf;
                    destinf.Tomador.Endereco.CodigoPaisSpecified = originf.Tomador.Endereco.CodigoPaisSpecified;
                    destinf.Tomador.Endereco.CodigoPais = originf.Tomador.Endereco.CodigoPais;
                    destinf.Tomador.Endereco.Cep = originf.Tomador.Endereco.Cep;
                }
                if (originf.Tomador.Contato != null)
                {
                    destinf.Tomador.Contato = new nfsetipos.tcContato();
                    destinf.Tomador.Contato.Email = originf.Tomador.Contato.Email;
                    destinf.Tomador.Contato.Telefone = originf.Tomador.Contato.Telefone;
                }
            }
            // Neither an intermediary nor construction data are ever carried over.
            destinf.Intermediario = null;
            destinf.ConstrucaoCivil = null;
            destinf.RegimeEspecialTributacaoSpecified = originf.RegimeEspecialTributacaoSpecified;
            destinf.RegimeEspecialTributacao = originf.RegimeEspecialTributacao;
            destinf.OptanteSimplesNacional = originf.OptanteSimplesNacional;
            destinf.IncentivoFiscal = originf.IncentivoFiscal;
        }

        /// <summary>
        /// Builds the synchronous lote variant. With Ambiente "h", the lote Id and NumeroLote
        /// derive from the first RPS number plus one; the lote and each prestador get fixed
        /// document and inscrição values, and the service and incidence municipalities are fixed to
        /// 3504800. Otherwise values come from the request, with defaults: CodigoPais "1058" when
        /// empty, ResponsavelRetencao 1 when IssRetido is 1 and the value is 0, and CodigoCnae
        /// never flagged.
        /// </summary>
        public nfse_digifred.EnviarLoteRpsSincronoEnvio ConverteEnviarLoteRpsSincronoEnvio(nfsetipos.BeltaroEnviarLoteRpsEnvio orig)
        {
            nfse_digifred.EnviarLoteRpsSincronoEnvio dest = new nfse_digifred.EnviarLoteRpsSincronoEnvio();

            dest.LoteRps = new nfse_digifred.tcLoteRps();
            // temos que gerar id e numero de lote diferente para cada emissão em homologação
            string idlote;
            // In homologation, a first RPS Numero "41" gives Id "lote42", and a non-numeric Numero
            // throws FormatException. Otherwise the Id is "lote" followed by the request's lote Id
            // as it stands.
            if (orig.Ambiente == "h")
            {
                idlote = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero;
                idlote = (int.Parse(idlote) + 1).ToString();
            }
            else
            {
                idlote = orig.EnviarLoteRpsEnvio.LoteRps.Id;
            }
            dest.LoteRps.Id = "lote" + idlote;
            dest.LoteRps.versao = orig.EnviarLoteRpsEnvio.LoteRps.versao;
            // The same derivation is repeated for NumeroLote, so in homologation the Id and
            // NumeroLote always carry the same number.
            if (orig.Ambiente == "h")
            {
                idlote = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero;
                idlote = (int.Parse(idlote) + 1).ToString();
            }
            else
            {
                idlote = orig.EnviarLoteRpsEnvio.LoteRps.NumeroLote;
            }
            dest.LoteRps.NumeroLote = idlote;
            dest.LoteRps.CpfCnpj = new nfse_digifred.tcCpfCnpj();
            if (orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj)
            {
                dest.LoteRps.CpfCnpj.Item = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            }
            else
            {
                dest.LoteRps.CpfCnpj.Item = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            }
            dest.LoteRps.InscricaoMunicipal = orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;

            if (orig.Ambiente == "h")
            {
                // CNPJ e IM no Lote sendo substituídos por informações que funcionam
                dest.LoteRps.CpfCnpj.Item = "01001001000113";
                dest.LoteRps.InscricaoMunicipal = "1.000.10";
            }

            // The loop below runs once per RPS. As in the asynchronous mapping, ListaRps must hold
            // at least QuantidadeRps entries.
            dest.LoteRps.QuantidadeRps = orig.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps;
            dest.LoteRps.ListaRps = new nfse_digifred.tcDeclaracaoPrestacaoServico[dest.LoteRps.QuantidadeRps];
            for (int i = 0; i < dest.LoteRps.QuantidadeRps; i++)
            {
                dest.LoteRps.ListaRps[i] = new nfse_digifred.tcDeclaracaoPrestacaoServico();
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico = new nfse_digifred.tcInfDeclaracaoPrestacaoServico();
                nfse_digifred.tcInfDeclaracaoPrestacaoServico tcInfDpsDest = dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                nfsetipos.tcInfDeclaracaoPrestacaoServico tcInfDpsOrig = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;

                //"virtual" <rps></rps>
                tcInfDpsDest.Rps = new nfse_digifred.tcInfRps();
                nfse_digifred.tcInfRps tcInfRpsDest = tcInfDpsDest.Rps;
                nfsetipos.tcInfRps tcInfRpsOrig = tcInfDpsOrig.Rps;

                tcInfDpsDest.Competencia = tcInfDpsOrig.Competencia;


                // "virtual" <servico></servico>
                tcInfDpsDest.Servico = new nfse_digifred.tcDadosServico();
                nfse_digifred.tcDadosServico tcServicoDest = tcInfDpsDest.Servico;
                nfsetipos.tcDadosServico origTcDadosServico = tcInfDpsOrig.Servico;

                // The declaration Id keeps any colons here, unlike in ConverteEnviarLoteRpsEnvio.
                tcInfDpsDest.Id = tcInfRpsOrig.Id;
                tcInfRpsDest.IdentificacaoRps = new nfse_digifred.tcIdentificacaoRps();
                // Numero is normalized through int.Parse: "000123" becomes "123", while
                // non-numeric text or a value outside int range throws.
                tcInfRpsDest.IdentificacaoRps.Numero = (int.Parse(tcInfRpsOrig.IdentificacaoRps.Numero)).ToString();
                tcInfRpsDest.IdentificacaoRps.Serie = tcInfRpsOrig.IdentificacaoRps.Serie;
                tcInfRpsDest.IdentificacaoRps.Tipo = tcInfRpsOrig.IdentificacaoRps.Tipo;
                tcInfRpsDest.DataEmissao = tcInfRpsOrig.DataEmissao;
                tcInfRpsDest.Status = tcInfRpsOrig.Status;
                tcInfRpsDest.RpsSubstituido = null;

                // The regime is copied with its Specified flag as given, without the conditional
                // used in the asynchronous mapping.
                tcInfDpsDest.RegimeEspecialTributacaoSpecified = tcInfDpsOrig.RegimeEspecialTributacaoSpecified;
                tcInfDpsDest.RegimeEspecialTributacao = tcInfDpsOrig.RegimeEspecialTributacao;
                tcInfDpsDest.OptanteSimplesNacional = tcInfDpsOrig.OptanteSimplesNacional;
                tcInfDpsDest.IncentivoFiscal = tcInfDpsOrig.IncentivoFiscal;

                tcServicoDest.Valores = new nfse_digifred.tcValoresDeclaracaoServico();
                nfse_digifred.tcValoresDeclaracaoServico destTcValoresDeclaracaoServico = tcServicoDest.Valores;
                nfsetipos.tcValoresDeclaracaoServico origTcValoresDeclaracaoServico = origTcDadosServico.Valores;

                // These amounts are copied unrounded. Only ValorIss and Aliquota below are
                // rounded.
                destTcValoresDeclaracaoServico.ValorServicos = origTcValoresDeclaracaoServico.ValorServicos;
                destTcValoresDeclaracaoServico.ValorDeducoes = origTcValoresDeclaracaoServico.ValorDeducoes;
                destTcValoresDeclaracaoServico.ValorDeducoesSpecified = origTcValoresDeclaracaoServico.ValorDeducoesSpecified;

                destTcValoresDeclaracaoServico.ValorPis = origTcValoresDeclaracaoServico.ValorPis;
                destTcValoresDeclaracaoServico.ValorPisSpecified = origTcValoresDeclaracaoServico.ValorPisSpecified;

                destTcValoresDeclaracaoServico.ValorCofins = origTcValoresDeclaracaoServico.ValorCofins;
                destTcValoresDeclaracaoServico.ValorCofinsSpecified = origTcValoresDeclaracaoServico.ValorCofinsSpecified;

                destTcValoresDeclaracaoServico.ValorInss = origTcValoresDeclaracaoServico.ValorInss;
                destTcValoresDeclaracaoServico.ValorInssSpecified = origTcValoresDeclaracaoServico.ValorInssSpecified;

                destTcValoresDeclaracaoServico.ValorIr = origTcValoresDeclaracaoServico.ValorIr;
                destTcValoresDeclaracaoServico.ValorIrSpecified = origTcValoresDeclaracaoServico.ValorIrSpecified;

                destTcValoresDeclaracaoServico.ValorCsll = origTcValoresDeclaracaoServico.ValorCsll;
                destTcValoresDeclaracaoServico.ValorCsllSpecified = origTcValoresDeclaracaoServico.ValorCsllSpecified;

                destTcValoresDeclaracaoServico.OutrasRetencoes = origTcValoresDeclaracaoServico.OutrasRetencoes;
                destTcValoresDeclaracaoServico.OutrasRetencoesSpecified = origTcValoresDeclaracaoServico.OutrasRetencoesSpecified;

                // Rounded to two places through the "########0.00" pattern and parsed back with
                // the current culture. Unlike "N2", this pattern writes no group separator:
                // 1234.567 becomes "1234.57" and then 1234.57.
                destTcValoresDeclaracaoServico.ValorIss = decimal.Parse(origTcValoresDeclaracaoServico.ValorIss.ToString("########0.00"));
                destTcValoresDeclaracaoServico.ValorIssSpecified = origTcValoresDeclaracaoServico.ValorIssSpecified;
                destTcValoresDeclaracaoServico.Aliquota = decimal.Parse(origTcValoresDeclaracaoServico.Aliquota.ToString("########0.00"));
                destTcValoresDeclaracaoServico.AliquotaSpecified = origTcValoresDeclaracaoServico.AliquotaSpecified;

                destTcValoresDeclaracaoServico.DescontoIncondicionado = origTcValoresDeclaracaoServico.DescontoIncondicionado;
                destTcValoresDeclaracaoServico.DescontoIncondicionadoSpecified = origTcValoresDeclaracaoServico.DescontoIncondicionadoSpecified;

                destTcValoresDeclaracaoServico.DescontoCondicionado = origTcValoresDeclaracaoServico.DescontoCondicionado;

                tcServicoDest.IssRetido = origTcDadosServico.IssRetido;
                // When IssRetido is 1, the request's ResponsavelRetencao is sent and marked
                // specified, with 0 replaced by 1. For any other IssRetido it is marked
                // unspecified.
                if (tcServicoDest.IssRetido == 1)
                {
                    tcServicoDest.ResponsavelRetencaoSpecified = true;
                    tcServicoDest.ResponsavelRetencao = origTcDadosServico.ResponsavelRetencao;
                    if (tcServicoDest.ResponsavelRetencao == 0)
                    {
                        tcServicoDest.ResponsavelRetencao = 1;
                    }
                }
                else
                {
                    tcServicoDest.ResponsavelRetencaoSpecified = false;
                }
                tcServicoDest.ItemListaServico = origTcDadosServico.ItemListaServico;
                // The code is copied but always marked unspecified, so the serializer omits
                // CodigoCnae.
                tcServicoDest.CodigoCnaeSpecified = false;
                tcServicoDest.CodigoCnae = origTcDadosServico.CodigoCnae;
                tcServicoDest.CodigoTributacaoMunicipio = origTcDadosServico.CodigoTributacaoMunicipio;
                tcServicoDest.Discriminacao = origTcDadosServico.Discriminacao;

                // em homologação o mínimamente aceitável é código do município =  3504800
                if (orig.Ambiente == "h")
                {
                    tcServicoDest.CodigoMunicipio = 3504800;
                }
                else
                {
                    tcServicoDest.CodigoMunicipio = origTcDadosServico.CodigoMunicipio;
                }
                // A null or empty service CodigoPais defaults to "1058". Other values pass through
                // unchanged.
                if (origTcDadosServico.CodigoPais == null || origTcDadosServico.CodigoPais == "")
                {
                    tcServicoDest.CodigoPais = "1058";
                }
                else
                {
                    tcServicoDest.CodigoPais = origTcDadosServico.CodigoPais;
                }
                tcServicoDest.ExigibilidadeISS = origTcDadosServico.ExigibilidadeISS;
                // MunicipioIncidencia always takes the request's service CodigoMunicipio. It is
                // flagged when that code is positive; otherwise the request's own flag decides.
                // For example, CodigoMunicipio 0 with the request flag false leaves it
                // unspecified.
                tcServicoDest.MunicipioIncidencia = origTcDadosServico.CodigoMunicipio;

                if (origTcDadosServico.CodigoMunicipio > 0)
                {
                    tcServicoDest.MunicipioIncidenciaSpecified = true;
                }
                else
                {
                    tcServicoDest.MunicipioIncidenciaSpecified = origTcDadosServico.MunicipioIncidenciaSpecified;
                }

                // Applied after the rule above, so in homologation the fixed municipality always
                // wins.
                if (orig.Ambiente == "h")
                {
                    tcServicoDest.MunicipioIncidenciaSpecified = true;
                    tcServicoDest.MunicipioIncidencia = 3504800;
                }

                tcServicoDest.NumeroProcesso = origTcDadosServico.NumeroProcesso;

                tcInfDpsDest.Prestador = new nfse_digifred.tcIdentificacaoPrestador();
                tcInfDpsDest.Prestador.CpfCnpj = new nfse_digifred.tcCpfCnpj();
                // The prestador document comes from the lote's CpfCnpj, which was already
                // overridden in homologation, not from the declaration's own prestador. The
                // InscricaoMunicipal still comes from the declaration.
                tcInfDpsDest.Prestador.CpfCnpj.Item = dest.LoteRps.CpfCnpj.Item;
                tcInfDpsDest.Prestador.InscricaoMunicipal = tcInfDpsOrig.Prestador.InscricaoMunicipal;

                if (orig.Ambiente == "h")
                {
                    // CNPJ e IM no Lote sendo substituídos por informações que funcionam
                    tcInfDpsDest.Prestador.CpfCnpj.Item = "01001001000113";
                    tcInfDpsDest.Prestador.InscricaoMunicipal = "1.000.10";
                }

                tcInfDpsDest.Tomador = new nfse_digifred.tcDadosTomador();
                nfse_digifred.tcDadosTomador tcTomadorDest = tcInfDpsDest.Tomador;
                nfsetipos.tcDadosTomador tcTomadorOrig = tcInfDpsOrig.Tomador;

                // Unlike the asynchronous mapping, the tomador's InscricaoMunicipal is always
                // copied, with no municipality comparison.
                if (tcTomadorOrig.IdentificacaoTomador != null)
                {
                    tcTomadorDest.IdentificacaoTomador = new nfse_digifred.tcIdentificacaoTomador();
                    if (tcTomadorOrig.IdentificacaoTomador.CpfCnpj != null)
                    {
                        tcTomadorDest.IdentificacaoTomador.CpfCnpj = new nfse_digifred.tcCpfCnpj();
                        if (tcTomadorOrig.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj)
                        {
                            tcTomadorDest.IdentificacaoTomador.CpfCnpj.Item = tcTomadorOrig.IdentificacaoTomador.CpfCnpj.Item;
                        }
                        else
                        {
                            tcTomadorDest.IdentificacaoTomador.CpfCnpj.Item = tcTomadorOrig.IdentificacaoTomador.CpfCnpj.Item;
                        }

                    }

                    tcTomadorDest.IdentificacaoTomador.InscricaoMunicipal = tcTomadorOrig.IdentificacaoTomador.InscricaoMunicipal;
                }
                // RazaoSocial is copied even when IdentificacaoTomador is absent.
                tcTomadorDest.RazaoSocial = tcTomadorOrig.RazaoSocial;

                if (tcTomadorOrig.Endereco != null)
                {
                    tcTomadorDest.Endereco = new nfse_digifred.tcEndereco();
                    tcTomadorDest.Endereco.Endereco = tcTomadorOrig.Endereco.Endereco;
                    tcTomadorDest.Endereco.Numero = tcTomadorOrig.Endereco.Numero;
                    tcTomadorDest.Endereco.Complemento = tcTomadorOrig.Endereco.Complemento;
                    tcTomadorDest.Endereco.Bairro = tcTomadorOrig.Endereco.Bairro;
                    tcTomadorDest.Endereco.CodigoMunicipioSpecified = tcTomadorOrig.Endereco.CodigoMunicipioSpecified;
                    // A tomador address with a positive CodigoPais other than 1058 gets the
                    // municipality code 9999999 instead of its own. CodigoPais 0 or 1058 keeps the
                    // original municipality.
                    if (tcTomadorOrig.Endereco.CodigoPais > 0 && tcTomadorOrig.Endereco.CodigoPais != 1058)
                        tcTomadorDest.Endereco.CodigoMunicipio = 9999999;
                    else
                        tcTomadorDest.Endereco.CodigoMunicipio = tcTomadorOrig.Endereco.CodigoMunicipio;

                    tcTomadorDest.Endereco.Uf = tcTomadorOrig.Endereco.Uf;

                    tcTomadorDest.Endereco.Cep = tcTomadorOrig.Endereco.Cep;
                }

                if (tcTomadorOrig.Contato != null)
                {
                    tcTomadorDest.Contato = new nfse_digifred.tcContato();
                    tcTomadorDest.Contato.Telefone = tcTomadorOrig.Contato.Telefone;

                    // Para abrasf, só pode mandar telefone fixo ou celular, sem o 0 antes do DDD
                    if (tcTomadorDest.Contato.Telefone != null && tcTomadorDest.Contato.Telefone.StartsWith("0"))
                        tcTomadorDest.Contato.Telefone = tcTomadorDest.Contato.Telefone.Substring(1);


                    tcTomadorDest.Contato.Email = tcTomadorOrig.Contato.Email;
                }

                tcInfDpsDest.Intermediario = null;
            }
            return dest;
        }

        /// <summary>
        /// Rebuilds a lote query reply from text. Any Numero element, in any namespace and at any
        /// depth, selects success: Situacao 4 with a ListaNfse built by
        /// Funcoes.FunGenericas.MontaCompNfse from the raw reply and the prestador's document.
        /// Otherwise the MensagemRetorno nodes become Situacao 3 messages. Any exception, including
        /// a reply that is not XML, gives Situacao 1 with a single E99 message.
        /// </summary>
        public string ConverteConsultarLoteRpsRespostaOrig(string respostaPref, nfsetipos.BeltaroConsultarLoteRpsEnvio envio)
        {
            string retorno = "";
            try
            {
                System.Xml.XmlDocument xDoc = new System.Xml.XmlDocument();
                // External resolution is disabled before loading, as in the other XmlDocument
                // parses of service replies in this class.
                xDoc.XmlResolver = null;
                System.Xml.XmlNodeList numeroNodeList = null;
                xDoc.LoadXml(respostaPref);
                numeroNodeList = xDoc.GetElementsByTagName("Numero", "*");

                if (numeroNodeList != null && numeroNodeList.Count > 0)
                {
                    // Only this branch writes an XML declaration before the root. The other
                    // results start directly with the element.
                    retorno = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>4</Situacao><ListaNfse>" +
                        Funcoes.FunGenericas.MontaCompNfse(respostaPref, envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item) + "</ListaNfse></ConsultarLoteRpsResposta>";
                }
                else
                {
                    System.Xml.XmlNodeList listaMensagemRetornoNode = xDoc.GetElementsByTagName("MensagemRetorno", "*");
                    string ListMensagemRetorno = "";

                    foreach (System.Xml.XmlNode node in listaMensagemRetornoNode)
                    {
                        // Correcao is always written, and it is empty when the node has only two
                        // children, because the null-conditional yields null and concatenating
                        // null adds nothing. Fewer than two children throws and ends in the catch.
                        ListMensagemRetorno = ListMensagemRetorno + "<MensagemRetorno><Codigo>"
                                              + node.ChildNodes.Item(0).InnerText + "</Codigo><Mensagem>" +
                                              node.ChildNodes.Item(1).InnerText + "</Mensagem><Correcao>" +
                                              node.ChildNodes.Item(2)?.InnerText + "</Correcao></MensagemRetorno>";
                    }
                    // Situacao 3 is written for every non-success reply, including one without any
                    // MensagemRetorno, which gives an empty list.
                    retorno = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>3</Situacao><ListaMensagemRetorno>" + ListMensagemRetorno + "</ListaMensagemRetorno></ConsultarLoteRpsResposta>";
                }
            }
            catch
            {
                // The catch takes every exception without logging it; the log only records that
                // this path was taken.
                nfsecomum.Log.WriteLine("Nota com erro 2: catch");
                retorno = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>1</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_agili</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";
            }
    
            return retorno;
        }

        /// <summary>
        /// Rebuilds a cancel reply from text using the same test: any Numero element means success,
        /// and the body comes from MontaRetCancelamento. Otherwise the MensagemRetorno nodes become
        /// a ListaMensagemRetorno. Failures inside MontaRetCancelamento, such as a missing Cnpj,
        /// also end in the catch and produce E99.
        /// </summary>
        public string ConverteCancelarNfseRespostaOrig(string respostaPref, nfsetipos.BeltaroCancelarNfseEnvio envio)
        {
            string retorno = "";
            try
            {
                System.Xml.XmlDocument xDoc = new System.Xml.XmlDocument();
                xDoc.XmlResolver = null;
                System.Xml.XmlNodeList numeroNodeList = null;
                xDoc.LoadXml(respostaPref);
                numeroNodeList = xDoc.GetElementsByTagName("Numero", "*");

                if (numeroNodeList != null && numeroNodeList.Count > 0)
                {
                    // MontaRetCancelamento parses the same text again to pick out Cnpj, Numero and
                    // InscricaoMunicipal.
                    retorno = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                        MontaRetCancelamento(respostaPref, envio) + "</CancelarNfseResposta>";
                }
                else
                {
                    System.Xml.XmlNodeList listaMensagemRetornoNode = xDoc.GetElementsByTagName("MensagemRetorno", "*");
                    string ListMensagemRetorno = "";

                    foreach (System.Xml.XmlNode node in listaMensagemRetornoNode)
                    {
                        ListMensagemRetorno = ListMensagemRetorno + "<MensagemRetorno><Codigo>"
                                              + node.ChildNodes.Item(0).InnerText + "</Codigo><Mensagem>" +
                                              node.ChildNodes.Item(1).InnerText + "</Mensagem><Correcao>" +
                                              node.ChildNodes.Item(2)?.InnerText + "</Correcao></MensagemRetorno>";
                    }
                    // No Situacao is written here. A reply with neither Numero nor messages gives
                    // an empty ListaMensagemRetorno.
                    retorno = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" +
                        ListMensagemRetorno + "</ListaMensagemRetorno></CancelarNfseResposta>";
                }
            }
            catch
            {
                nfsecomum.Log.WriteLine("Nota com erro 2: catch");
                retorno = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_agili</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></CancelarNfseResposta>";
            }
            return retorno;
        }


        /// <summary>
        /// Builds the RetCancelamento body from the first Cnpj, Numero and InscricaoMunicipal
        /// elements found anywhere in the reply, plus the municipality from the original request.
        /// Each of the three must exist, or its [0] is null and the concatenation throws
        /// NullReferenceException. Only Cnpj is searched, so a reply that carries the document as
        /// Cpf throws.
        /// </summary>
        public static string MontaRetCancelamento(string respPrefeitura, nfsetipos.BeltaroCancelarNfseEnvio envio)
        {
            System.Xml.XmlDocument xDoc = new System.Xml.XmlDocument();
            xDoc.XmlResolver = null;
            xDoc.LoadXml(respPrefeitura);
            System.Xml.XmlNodeList cnpjNodeList = xDoc.GetElementsByTagName("Cnpj", "*");
            System.Xml.XmlNodeList numeroNodeList = xDoc.GetElementsByTagName("Numero", "*");
            System.Xml.XmlNodeList inscMunicipalNodeList = xDoc.GetElementsByTagName("InscricaoMunicipal", "*");
            System.Xml.XmlNodeList codigoCancelamentoNodeList = xDoc.GetElementsByTagName("CodigoCancelamento", "*");

            // The local date of conversion followed by T00:00:00, so the time part is always
            // midnight.
            string dataCancelamento = System.DateTime.Now.ToString("yyyy-MM-dd") + "T00:00:00";

            // CodigoCancelamento falls back to "2" when the reply has none, matching the fixed
            // code ConverteCancelarNfseEnvio sends. The version attribute is written as "2.01".
            string retorno =
                "<RetCancelamento><NfseCancelamento versao=\"2.01\"><Confirmacao><Pedido><InfPedidoCancelamento><IdentificacaoNfse><Numero>" +
                    numeroNodeList[0].InnerText + "</Numero><CpfCnpj><Cnpj>" + cnpjNodeList[0].InnerText +
                    "</Cnpj></CpfCnpj><InscricaoMunicipal>" + inscMunicipalNodeList[0].InnerText + "</InscricaoMunicipal>" +
                    "<CodigoMunicipio>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio.ToString() +
                    "</CodigoMunicipio>" +
                    "</IdentificacaoNfse><CodigoCancelamento>" + (codigoCancelamentoNodeList.Count > 0 ? codigoCancelamentoNodeList[0].InnerText : "2") +
                        "</CodigoCancelamento></InfPedidoCancelamento></Pedido><DataHora>" + dataCancelamento +
                "</DataHora></Confirmacao></NfseCancelamento></RetCancelamento>";
            return retorno;
        }

        /// <summary>
        /// Reads integrador_nfse.xml relative to the current working directory. The root is taken
        /// as the second top-level node, so the file must start with a declaration or another node
        /// before it. The method returns true only when an entry whose first child's text equals
        /// cnpj has a numeroNotaPrefeitura child reading exactly "s". If several entries match, the
        /// last value read wins. A missing file or an entry without children throws.
        /// </summary>
        public static bool CarregaParamNumeroNotaPrefeitura(string cnpj)
        {
            System.Xml.XmlDocument meuDoc = new System.Xml.XmlDocument();
            meuDoc.Load("integrador_nfse.xml");
            System.Xml.XmlNode raiz_configuracoes = meuDoc.FirstChild.NextSibling;
            string numeroNotaPrefeitura = "";

            foreach (System.Xml.XmlNode no in raiz_configuracoes)
            {
                System.Xml.XmlNode noFilho = no.FirstChild;
                // The comparison is exact and case-sensitive, so whitespace or formatting around
                // the document in the file prevents a match.
                if (noFilho.InnerText.Equals(cnpj))
                {
                    noFilho = noFilho.NextSibling;
                    while (noFilho != null)
                    {
                        if (noFilho.LocalName.Equals("numeroNotaPrefeitura")) numeroNotaPrefeitura = noFilho.InnerText;
                        noFilho = noFilho.NextSibling;
                    }
                }
            }
            // "S" or "sim" return false; only a lowercase "s" keeps the service's NFS-e number
            // unchanged in ConverteNfse.
            return numeroNotaPrefeitura.Equals("s");
        }

        /// <summary>
        /// Shortens long NFS-e numbers. A value longer than 11 characters after trimming loses its
        /// first four characters and is read as a long, and the result is then parsed as int. For
        /// example, "123400000056" becomes "00000056", then 56, returned as "56", while "789" stays
        /// "789". A value that does not fit in int throws OverflowException, and non-numeric text
        /// throws FormatException.
        /// </summary>
        public static string retornaNumeroNfse(string numeroNfse)
        {
            int numero = 0;
            if (numeroNfse.Trim().Length > 11)
                numeroNfse = long.Parse(numeroNfse.Substring(4)).ToString();
            // Empty input skips the parse and returns "0", because numero keeps its initial value.
            if (numeroNfse != null && numeroNfse != "") numero = int.Parse(numeroNfse);
            return numero.ToString();
        }

        #endregion
    }
}

/*
 * Shared test support: a self-signed certificate made once through the openssl command line,
 * readers that turn example XML into serializer types, free loopback ports, and a one-shot service
 * with a canned SOAP reply. Certificado is built by a static field initializer the first time any
 * test touches Apoio, which runs before the static constructor body. The assembly attribute makes
 * xUnit run the tests one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace plugin_digifred.Tests
{
    /// <summary>
    /// What the tests share: a test certificate made with openssl (legacy PKCS#12, as Mono
    /// reads), the example envelopes, free loopback ports and a service that answers one fixed reply.
    /// </summary>
    static class Apoio
    {
        public static readonly XNamespace NFSE = "http://www.abrasf.org.br/nfse.xsd";
        public static readonly X509Certificate2 Certificado = CriaCertificado();

        static Apoio()
        {
            // Le resolves exemplo/... against the current directory, so it is pointed at the
            // folder the test assembly was loaded from.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
        }

        static X509Certificate2 CriaCertificado()
        {
            // A new random folder under the temp path, so openssl's fixed file names never clash
            // with those of another run.
            string pasta = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(pasta);
            // -nodes leaves chave.pem unencrypted, so the pkcs12 step below needs no input
            // password; -days 2 keeps the certificate valid for two days from now.
            Openssl("req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=Teste -keyout chave.pem -out certificado.pem", pasta);
            // The export password "teste" must match the one passed to X509Certificate2 on the
            // next line.
            Openssl("pkcs12 -export -in certificado.pem -inkey chave.pem -out certificado.pfx -passout pass:teste -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1", pasta);
            return new X509Certificate2(Path.Combine(pasta, "certificado.pfx"), "teste");
        }

        static void Openssl(string argumentos, string pasta)
        {
            ProcessStartInfo inicio = new ProcessStartInfo("openssl", argumentos) { WorkingDirectory = pasta, UseShellExecute = false, RedirectStandardError = true };
            using (Process processo = Process.Start(inicio))
            {
                // Standard error is read to the end before WaitForExit, since a redirected pipe
                // that nobody reads can fill up and stall openssl.
                processo.StandardError.ReadToEnd();
                processo.WaitForExit();
                // Because this runs inside the static initializer, a failed assertion surfaces as
                // a type initialization error in every test that uses Apoio.
                Assert.Equal(0, processo.ExitCode);
            }
        }

        public static T Le<T>(string arquivo)
        {
            using (FileStream f = File.OpenRead(Path.Combine("exemplo", arquivo)))
                return (T)new XmlSerializer(typeof(T)).Deserialize(f);
        }

        public static T LeTexto<T>(string xml)
        {
            return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(xml));
        }

        public static string UrlLivre()
        {
            // Port 0 lets the system choose a free port; the listener is stopped at once, so the
            // port is only likely, not certain, to be still free when the caller binds it.
            TcpListener ouvinte = new TcpListener(IPAddress.Loopback, 0);
            ouvinte.Start();
            int porta = ((IPEndPoint)ouvinte.LocalEndpoint).Port;
            ouvinte.Stop();
            return "http://127.0.0.1:" + porta + "/";
        }

        /// <summary>
        /// A RecepcionarLoteRps service that answers one request with outputXML and stops.
        /// </summary>
        public static string ServicoFixo(string outputXML)
        {
            string url = UrlLivre();
            HttpListener ouvinte = new HttpListener();
            ouvinte.Prefixes.Add(url);
            ouvinte.Start();
            // Only one BeginGetContext is posted, so only the first request is answered; the
            // listener is then closed and later requests find nothing listening.
            ouvinte.BeginGetContext(pedido =>
            {
                HttpListenerContext contexto = ouvinte.EndGetContext(pedido);
                byte[] saida = Encoding.UTF8.GetBytes("<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><RecepcionarLoteRpsResponse xmlns=\"http://nfse.abrasf.org.br\"><outputXML>" +
                    SecurityElement.Escape(outputXML) + "</outputXML></RecepcionarLoteRpsResponse></s:Body></s:Envelope>");
                contexto.Response.ContentType = "text/xml; charset=utf-8";
                contexto.Response.ContentLength64 = saida.Length;
                contexto.Response.OutputStream.Write(saida, 0, saida.Length);
                contexto.Response.Close();
                ouvinte.Close();
            }, null);
            return url;
        }
    }
}

// The shortest host of plugin_digifred: creates the plug-in as the integrator does, reads the
// operation's envelope from an XML file, calls the operation and prints the reply text.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;

namespace exemplo
{
    class Program
    {
        /// <summary>
        /// Printed to standard error, with exit code 2, when the arguments don't match; the
        /// optional certificate and password follow the URL.
        /// </summary>
        const string USO = "uso: mono exemplo.exe versao\n     mono exemplo.exe enviar|sincrono|consultarlote|consultarrps|consultarfaixa|cancelar arquivo.xml URL [certificado.pfx senha]";

        static int Main(string[] args)
        {
            // The plug-in is reached only through IPluginSolucao, so the calls below use just what
            // that interface offers.
            nfsecomum.IPluginSolucao plugin = new plugins.plugin_digifred();
            string resposta = "";
            try
            {
                // The version query needs no file or URL: it prints what Versao and RetornaURLs
                // write into their ref strings and exits with 0.
                if (args.Length == 1 && args[0] == "versao")
                {
                    string versao = "", producao = "", homologacao = "";
                    plugin.Versao(ref versao);
                    plugin.RetornaURLs(ref producao, ref homologacao);
                    Console.WriteLine("Versão: " + versao + "\nProdução: " + producao + "\nHomologação: " + homologacao);
                    return 0;
                }
                // Every other operation needs at least an operation name, an XML file and a URL.
                if (args.Length < 3)
                {
                    Console.Error.WriteLine(USO);
                    return 2;
                }
                string url = args[2];
                // The certificate is loaded only when a fourth argument is given, with an empty
                // password when there is no fifth; otherwise null goes to the plug-in. A wrong
                // password or an unreadable file throws here and ends in the catch with exit code
                // 1.
                X509Certificate2 certificado = args.Length > 3 ? new X509Certificate2(args[3], args.Length > 4 ? args[4] : "") : null;
                switch (args[0])
                {
                    case "enviar": plugin.BeltaroEnviarLoteRps(Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>(args[1]), url, certificado, ref resposta); break;
                    // The values 3 and 5 fill the tentativas and intervalo parameters of the
                    // synchronous send.
                    case "sincrono": plugin.BeltaroEnviarLoteRpsSincrono(Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>(args[1]), url, certificado, 3, 5, ref resposta); break;
                    case "consultarlote": plugin.BeltaroConsultarLoteRps(Le<nfsetipos.BeltaroConsultarLoteRpsEnvio>(args[1]), url, certificado, ref resposta); break;
                    case "consultarrps": plugin.BeltaroConsultarNfseRps(Le<nfsetipos.BeltaroConsultarNfseRpsEnvio>(args[1]), url, certificado, ref resposta); break;
                    case "consultarfaixa": plugin.BeltaroConsultarNfse(Le<nfsetipos.BeltaroConsultarNfseEnvio>(args[1]), url, certificado, ref resposta); break;
                    case "cancelar": plugin.BeltaroCancelarNfse(Le<nfsetipos.BeltaroCancelarNfseEnvio>(args[1]), url, certificado, ref resposta); break;
                    default:
                        Console.Error.WriteLine(USO);
                        return 2;
                }
                // Prints whatever text the operation left in resposta, which stays empty if the
                // operation wrote nothing.
                Console.WriteLine(resposta);
                return 0;
            }
            catch (Exception e)
            {
                // Walks the InnerException chain so that each wrapped cause is printed, outermost
                // first.
                for (Exception erro = e; erro != null; erro = erro.InnerException)
                    Console.Error.WriteLine("Erro: " + erro.Message);
                return 1;
            }
        }

        /// <summary>
        /// Deserializes the whole file into T. The root element's name and namespace must match T,
        /// or XmlSerializer throws an InvalidOperationException, which Main turns into exit code 1.
        /// The using block closes the file even when reading fails.
        /// </summary>
        static T Le<T>(string arquivo)
        {
            using (FileStream f = File.OpenRead(arquivo))
                return (T)new XmlSerializer(typeof(T)).Deserialize(f);
        }
    }
}

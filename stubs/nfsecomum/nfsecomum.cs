// Stand-in for the host integrator's library (nfsecomum.dll), which is not part of this project:
// the interface through which the host calls a plug-in and the host's routines that the plug-in
// calls (log, XML signing, schema validation, standard replies), with only the members it uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Schema;

namespace nfsecomum
{
    public interface IPluginSolucao
    {
        void Versao(ref string versao);
        void RetornaURLs(ref string producao, ref string homologacao);
        void BeltaroEnviarLoteRps(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, String url, X509Certificate2 certificado, ref string resposta);
        void BeltaroEnviarLoteRpsSincrono(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, String url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta);
        void BeltaroConsultarLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, String url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfseRps(nfsetipos.BeltaroConsultarNfseRpsEnvio envio, String url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfse(nfsetipos.BeltaroConsultarNfseEnvio envio, String url, X509Certificate2 certificado, ref string resposta);
        void BeltaroCancelarNfse(nfsetipos.BeltaroCancelarNfseEnvio envio, String url, X509Certificate2 certificado, ref string resposta);
    }

    public static class Log
    {
        /// <summary>
        /// Appends the line, with date and time, to the integrator's log in the working folder.
        /// </summary>
        public static void WriteLine(string linha)
        {
            File.AppendAllText("integrador_nfse.log", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + linha + Environment.NewLine);
        }
    }

    public static class AssinadorXml
    {
        /// <summary>
        /// Signs each element named tag (enveloped XML-DSig, C14N, RSA-SHA1, KeyInfo with the
        /// certificate) and puts its Signature right after it. tagPai is not used here.
        /// </summary>
        public static void AssinaXML(X509Certificate2 certificado, string tag, string atributoId, string tagPai, ref XmlDocument doc)
        {
            List<XmlElement> elementos = new List<XmlElement>();
            foreach (XmlElement elemento in doc.GetElementsByTagName(tag, "*"))
                elementos.Add(elemento);

            foreach (XmlElement elemento in elementos)
            {
                SignedXml assinador = new SignedXml(doc);
                assinador.SigningKey = certificado.GetRSAPrivateKey();
                assinador.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
                Reference referencia = new Reference("#" + elemento.GetAttribute(atributoId));
                referencia.DigestMethod = SignedXml.XmlDsigSHA1Url;
                referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                referencia.AddTransform(new XmlDsigC14NTransform());
                assinador.AddReference(referencia);
                assinador.KeyInfo = new KeyInfo();
                assinador.KeyInfo.AddClause(new KeyInfoX509Data(certificado));
                assinador.ComputeSignature();
                elemento.ParentNode.InsertAfter(doc.ImportNode(assinador.GetXml(), true), elemento);
            }
        }
    }

    public static class ValidadorXml
    {
        /// <summary>
        /// Validates doc against the schema file beside the running program; throws with every
        /// schema error found.
        /// </summary>
        public static void ValidaXML(string ns, string arquivoXsd, XmlDocument doc)
        {
            XmlSchemaSet esquemas = new XmlSchemaSet();
            esquemas.Add(ns, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, arquivoXsd));
            doc.Schemas = esquemas;
            StringBuilder erros = new StringBuilder();
            doc.Validate((origem, e) => erros.AppendLine(e.Message));
            if (erros.Length > 0)
                throw new XmlSchemaValidationException("XML inválido conforme " + arquivoXsd + ":" + Environment.NewLine + erros);
        }
    }

    public static class Rotinas
    {
        /// <summary>
        /// The reply text for an operation the plug-in does not offer.
        /// </summary>
        public static string OperacaoNaoImplementada(string operacao)
        {
            return "<ListaMensagemRetorno xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><MensagemRetorno><Codigo>E999</Codigo><Mensagem>Operação " +
                operacao + " não implementada para este município.</Mensagem><Correcao>Utilize outra operação do integrador.</Correcao></MensagemRetorno></ListaMensagemRetorno>";
        }
    }
}

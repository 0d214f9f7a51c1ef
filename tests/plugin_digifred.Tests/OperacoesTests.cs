using System;
using System.Linq;
using System.Xml.Linq;
using servidor_digifred;
using Xunit;
using static plugin_digifred.Tests.Apoio;

namespace plugin_digifred.Tests
{
    /// <summary>
    /// Each operation as the host calls it, through IPluginSolucao, against a fresh web-service
    /// stand-in on a free loopback port, with the example envelopes.
    /// </summary>
    public class OperacoesTests : IDisposable
    {
        /// <summary>
        /// The class under test, reached only through the host's interface.
        /// </summary>
        readonly nfsecomum.IPluginSolucao plugin = new plugins.plugin_digifred();
        readonly string url = UrlLivre();
        readonly Servidor servidor;

        public OperacoesTests()
        {
            servidor = new Servidor(url);
            servidor.Inicia();
        }

        public void Dispose()
        {
            servidor.Para();
        }

        XElement EnviaLote()
        {
            string resposta = "";
            plugin.BeltaroEnviarLoteRps(Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>("enviar.xml"), url, Certificado, ref resposta);
            return XElement.Parse(resposta);
        }

        XElement ConsultaLote()
        {
            string resposta = "";
            plugin.BeltaroConsultarLoteRps(Le<nfsetipos.BeltaroConsultarLoteRpsEnvio>("consultarlote.xml"), url, Certificado, ref resposta);
            return XElement.Parse(resposta);
        }

        XElement Cancela()
        {
            string resposta = "";
            plugin.BeltaroCancelarNfse(Le<nfsetipos.BeltaroCancelarNfseEnvio>("cancelar.xml"), url, Certificado, ref resposta);
            return XElement.Parse(resposta);
        }

        static string[] Numeros(XElement resposta)
        {
            return resposta.Descendants(NFSE + "InfNfse").Select(infNfse => infNfse.Element(NFSE + "Numero").Value).ToArray();
        }

        [Fact]
        public void Versao_e_URLs()
        {
            string versao = "", producao = "", homologacao = "";
            plugin.Versao(ref versao);
            plugin.RetornaURLs(ref producao, ref homologacao);
            Assert.Equal("3", versao);
            Assert.StartsWith("https://", producao);
            Assert.Contains("homolog", homologacao);
        }

        [Fact]
        public void EnviarLoteRps_devolve_o_protocolo_do_servico()
        {
            XElement resposta = EnviaLote();
            Assert.Equal("1", resposta.Element(NFSE + "NumeroLote").Value);
            Assert.Equal("000000000000001", resposta.Element(NFSE + "Protocolo").Value);
        }

        [Fact]
        public void EnviarLoteRpsSincrono_nao_e_implementado()
        {
            string resposta = "";
            plugin.BeltaroEnviarLoteRpsSincrono(Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>("enviar.xml"), url, Certificado, 3, 5, ref resposta);
            XElement mensagem = XElement.Parse(resposta).Element(NFSE + "MensagemRetorno");
            Assert.Contains("EnviarLoteRpsSincrono", mensagem.Element(NFSE + "Mensagem").Value);
        }

        [Fact]
        public void ConsultarLoteRps_lista_as_nfse_emitidas()
        {
            EnviaLote();
            XElement resposta = ConsultaLote();
            Assert.Equal("4", resposta.Element(NFSE + "Situacao").Value);
            Assert.Equal(new[] { "1", "2" }, Numeros(resposta));
            Assert.Equal(new[] { "45.00", "12.50" }, resposta.Descendants(NFSE + "ValoresNfse").Select(valores => valores.Element(NFSE + "ValorIss").Value));
        }

        [Fact]
        public void ConsultarNfseRps_devolve_a_nfse_do_rps_ou_a_mensagem()
        {
            string resposta = "";
            plugin.BeltaroConsultarNfseRps(Le<nfsetipos.BeltaroConsultarNfseRpsEnvio>("consultarrps.xml"), url, Certificado, ref resposta);
            // Before any lote has been sent, the query takes the E5 branch; Single also checks
            // that only one message code comes back.
            Assert.Equal("E5", XElement.Parse(resposta).Descendants(NFSE + "Codigo").Single().Value);

            EnviaLote();
            ConsultaLote();
            plugin.BeltaroConsultarNfseRps(Le<nfsetipos.BeltaroConsultarNfseRpsEnvio>("consultarrps.xml"), url, Certificado, ref resposta);
            XElement nfse = XElement.Parse(resposta);
            Assert.Equal(new[] { "2" }, Numeros(nfse));
            // The RPS in consultarrps.xml is number 2, which became the second NFS-e issued from
            // the lote.
            Assert.Equal("2", nfse.Descendants(NFSE + "IdentificacaoRps").Single().Element(NFSE + "Numero").Value);
        }

        [Fact]
        public void ConsultarNfse_por_faixa_devolve_as_nfse_ou_a_mensagem()
        {
            string resposta = "";
            plugin.BeltaroConsultarNfse(Le<nfsetipos.BeltaroConsultarNfseEnvio>("consultarfaixa.xml"), url, Certificado, ref resposta);
            Assert.Equal("E5", XElement.Parse(resposta).Descendants(NFSE + "Codigo").Single().Value);

            EnviaLote();
            ConsultaLote();
            plugin.BeltaroConsultarNfse(Le<nfsetipos.BeltaroConsultarNfseEnvio>("consultarfaixa.xml"), url, Certificado, ref resposta);
            // The range and page in consultarfaixa.xml cover both notes issued from the lote.
            Assert.Equal(new[] { "1", "2" }, Numeros(XElement.Parse(resposta)));
        }

        [Fact]
        public void CancelarNfse_confirma_e_recusa_a_segunda_vez()
        {
            EnviaLote();
            ConsultaLote();
            XElement confirmacao = Cancela().Element(NFSE + "RetCancelamento").Descendants(NFSE + "IdentificacaoNfse").Single();
            Assert.Equal("1", confirmacao.Element(NFSE + "Numero").Value);
            // The confirmation embeds the cancellation request, so these values come from
            // cancelar.xml.
            Assert.Equal("4314902", confirmacao.Element(NFSE + "CodigoMunicipio").Value);

            XElement recusa = Cancela().Element(NFSE + "ListaMensagemRetorno").Element(NFSE + "MensagemRetorno");
            Assert.Equal("E6", recusa.Element(NFSE + "Codigo").Value);
            Assert.Equal("", recusa.Element(NFSE + "Correcao").Value);
        }
    }
}

/*
 * xUnit tests for the plugin's conversions in both directions. Requests start from a lot read by
 * Le from enviar.xml; a test edits one RPS through Rps and reads the converted result through
 * Convertido. Responses are XML text built by CompNfse and Mensagens, read by LeTexto and
 * converted back to the host types. Outputs that come back as XML text are read with XElement, and
 * elements are looked up under the NFSE namespace from Apoio. xUnit builds a new RegrasTests
 * instance for every test, so edits to lote in one test never reach another.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Schema;
using Xunit;
using static plugin_digifred.Tests.Apoio;

namespace plugin_digifred.Tests
{
    /// <summary>
    /// The public conversions a host may call on their own, and the rules the operations rest on.
    /// </summary>
    public class RegrasTests
    {
        /// <summary>
        /// Spliced into each root start tag. The elements inside have no prefix, so they inherit
        /// this default namespace, which is why the NFSE lookups find them.
        /// </summary>
        const string NS = " xmlns=\"http://www.abrasf.org.br/nfse.xsd\"";
        readonly plugins.plugin_digifred plugin = new plugins.plugin_digifred();
        /// <summary>
        /// Each test gets its own freshly read copy, so each test may change it freely.
        /// </summary>
        readonly nfsetipos.BeltaroEnviarLoteRpsEnvio lote = Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>("enviar.xml");

        /// <summary>
        /// Returns the live object inside lote rather than a copy, so setting a property here
        /// changes what the next conversion reads.
        /// </summary>
        nfsetipos.tcInfDeclaracaoPrestacaoServico Rps(int i)
        {
            return lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
        }

        /// <summary>
        /// Converts the whole lot again on every call. After an edit through Rps, calling it again
        /// shows the effect of that edit on RPS i.
        /// </summary>
        nfse_digifred.tcInfDeclaracaoPrestacaoServico Convertido(int i)
        {
            return plugin.ConverteEnviarLoteRpsEnvio(lote).LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
        }

        /// <summary>
        /// Builds an undeclared fragment that is only namespaced once it is placed inside a root
        /// that carries NS. The number and provider Cnpj vary, so one list can mix providers.
        /// </summary>
        static string CompNfse(string cnpj, string numero)
        {
            return "<CompNfse><Nfse><InfNfse><Numero>" + numero + "</Numero><CodigoVerificacao>ABC</CodigoVerificacao><DataEmissao>2026-12-14T10:00:00</DataEmissao>" +
                "<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>1</Numero><Serie>A</Serie><Tipo>1</Tipo></IdentificacaoRps></Rps>" +
                "<Prestador><CpfCnpj><Cnpj>" + cnpj + "</Cnpj></CpfCnpj></Prestador></InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse>";
        }

        /// <summary>
        /// One message with Situacao 1, under a root named by resposta. Callers use Replace to
        /// remove Correcao or Situacao and cover those variants.
        /// </summary>
        static string Mensagens(string resposta, string codigo)
        {
            return "<" + resposta + NS + "><Situacao>1</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>" + codigo +
                "</Codigo><Mensagem>m</Mensagem><Correcao>c</Correcao></MensagemRetorno></ListaMensagemRetorno></" + resposta + ">";
        }

        /// <summary>
        /// Passes both the deserialized object and the raw text it came from.
        /// </summary>
        nfsetipos.ConsultarLoteRpsResposta ConverteLote(string resposta)
        {
            return plugin.ConverteConsultarLoteRpsResposta(LeTexto<nfse_digifred.ConsultarLoteRpsResposta>(resposta), resposta);
        }

        [Fact]
        public void ConverteConsultarLoteRpsRespostaOrig_lista_so_as_nfse_do_prestador_ou_as_mensagens()
        {
            nfsetipos.BeltaroConsultarLoteRpsEnvio envio = Le<nfsetipos.BeltaroConsultarLoteRpsEnvio>("consultarlote.xml");
            // Numbers 7 and 8 go in under different Cnpj values. Only 7, whose Cnpj is
            // 11222333000181, is expected back, and Situacao 4 passes through unchanged.
            XElement nfse = XElement.Parse(plugin.ConverteConsultarLoteRpsRespostaOrig("<ConsultarLoteRpsResposta" + NS + "><Situacao>4</Situacao><ListaNfse>" +
                CompNfse("11222333000181", "7") + CompNfse("99888777000166", "8") + "</ListaNfse></ConsultarLoteRpsResposta>", envio));
            Assert.Equal("4", nfse.Element(NFSE + "Situacao").Value);
            Assert.Equal(new[] { "7" }, nfse.Descendants(NFSE + "InfNfse").Select(i => i.Element(NFSE + "Numero").Value));

            // The input carries Situacao 1, but the output is expected to report 3 and keep the
            // code E3.
            XElement erro = XElement.Parse(plugin.ConverteConsultarLoteRpsRespostaOrig(Mensagens("ConsultarLoteRpsResposta", "E3").Replace("<Correcao>c</Correcao>", ""), envio));
            Assert.Equal("3", erro.Element(NFSE + "Situacao").Value);
            Assert.Equal("E3", erro.Descendants(NFSE + "Codigo").Single().Value);

            // Text that is not XML at all still yields a parseable answer: Situacao 1 with a
            // single E99 message.
            XElement ilegivel = XElement.Parse(plugin.ConverteConsultarLoteRpsRespostaOrig("sem xml", envio));
            Assert.Equal("1", ilegivel.Element(NFSE + "Situacao").Value);
            Assert.Equal("E99", ilegivel.Descendants(NFSE + "Codigo").Single().Value);
        }

        [Fact]
        public void ConverteCancelarNfseResposta_le_a_confirmacao()
        {
            string resposta = "<CancelarNfseResposta" + NS + "><RetCancelamento><NfseCancelamento><Confirmacao><Pedido><InfPedidoCancelamento Id=\"c1\"><IdentificacaoNfse>" +
                "<Numero>7</Numero><CpfCnpj><Cnpj>11222333000181</Cnpj></CpfCnpj><CodigoMunicipio>4314902</CodigoMunicipio></IdentificacaoNfse><CodigoCancelamento>1</CodigoCancelamento>" +
                "</InfPedidoCancelamento></Pedido><DataHora>2026-12-14T10:00:00</DataHora></Confirmacao></NfseCancelamento></RetCancelamento></CancelarNfseResposta>";
            // Item holds one of two shapes; a confirmed cancellation comes back as
            // RetCancelamento. The municipality code text becomes an int, and DataHora becomes a
            // DateTime.
            nfsetipos.tcConfirmacaoCancelamento confirmacao = ((nfsetipos.RetCancelamento)plugin.ConverteCancelarNfseResposta(
                LeTexto<nfse_digifred.CancelarNfseResposta>(resposta), resposta).Item).NfseCancelamento.Single().Confirmacao;
            Assert.Equal("7", confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);
            Assert.Equal(4314902, confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio);
            Assert.Equal(new DateTime(2026, 12, 14, 10, 0, 0), confirmacao.DataHora);

            // With Situacao removed, the same message body is expected to come back as a
            // ListaMensagemRetorno in Item.
            string erro = Mensagens("CancelarNfseResposta", "E6").Replace("<Situacao>1</Situacao>", "");
            nfsetipos.ListaMensagemRetorno lista = (nfsetipos.ListaMensagemRetorno)plugin.ConverteCancelarNfseResposta(LeTexto<nfse_digifred.CancelarNfseResposta>(erro), erro).Item;
            Assert.Equal("E6", lista.MensagemRetorno.Single().Codigo);
        }

        [Fact]
        public void ConverteEnviarLoteRpsSincronoEnvio_em_producao()
        {
            // Setting p selects production. The number 0001 is expected to come out as 1, without
            // its leading zeros.
            lote.Ambiente = "p";
            Rps(0).Rps.IdentificacaoRps.Numero = "0001";
            nfse_digifred.tcLoteRps sincrono = plugin.ConverteEnviarLoteRpsSincronoEnvio(lote).LoteRps;
            Assert.Equal("lotelote1", sincrono.Id);
            Assert.Equal("1", sincrono.NumeroLote);
            Assert.Equal("11222333000181", sincrono.CpfCnpj.Item);
            Assert.Equal("1", sincrono.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero);
            Assert.Equal("1058", sincrono.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.CodigoPais);
            Assert.Equal(4314902, sincrono.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.CodigoMunicipio);
        }

        [Fact]
        public void ConverteEnviarLoteRpsSincronoEnvio_em_homologacao_usa_os_dados_de_teste()
        {
            // Ambiente stays as read from the file. With RPS number 41, the test expects lot
            // number 42 and Id lote42. The provider's Cnpj and inscription are replaced by test
            // values.
            Rps(0).Rps.IdentificacaoRps.Numero = "41";
            nfse_digifred.tcLoteRps sincrono = plugin.ConverteEnviarLoteRpsSincronoEnvio(lote).LoteRps;
            Assert.Equal("lote42", sincrono.Id);
            Assert.Equal("42", sincrono.NumeroLote);
            Assert.Equal("01001001000113", sincrono.CpfCnpj.Item);
            Assert.Equal("1.000.10", sincrono.InscricaoMunicipal);
            // The second RPS also gets the test provider and municipality, in both CodigoMunicipio
            // and MunicipioIncidencia.
            nfse_digifred.tcInfDeclaracaoPrestacaoServico rps = sincrono.ListaRps[1].InfDeclaracaoPrestacaoServico;
            Assert.Equal("01001001000113", rps.Prestador.CpfCnpj.Item);
            Assert.Equal("1.000.10", rps.Prestador.InscricaoMunicipal);
            Assert.Equal(3504800, rps.Servico.CodigoMunicipio);
            Assert.Equal(3504800, rps.Servico.MunicipioIncidencia);
        }

        [Fact]
        public void Iss_fica_de_fora_com_optante_2_e_exigibilidade_1_no_municipio_do_prestador()
        {
            // The steps build on each other, because every edit stays in lote. ISS is present at
            // first. Optante 2 drops both ValorIss and Aliquota. Exigibilidade 3 brings ValorIss
            // back.
            Assert.True(Convertido(0).Servico.Valores.ValorIssSpecified);
            Rps(0).OptanteSimplesNacional = 2;
            Assert.False(Convertido(0).Servico.Valores.ValorIssSpecified);
            Assert.False(Convertido(0).Servico.Valores.AliquotaSpecified);
            Rps(0).Servico.ExigibilidadeISS = 3;
            Assert.True(Convertido(0).Servico.Valores.ValorIssSpecified);
            // Exigibilidade 1 with a service municipality other than 4314902 keeps ISS, expected
            // as 45.00.
            Rps(0).Servico.ExigibilidadeISS = 1;
            Rps(0).Servico.CodigoMunicipio = 3550308;
            Assert.Equal(45.00m, Convertido(0).Servico.Valores.ValorIss);
        }

        [Fact]
        public void MunicipioIncidencia_so_para_exigibilidade_1_6_e_7()
        {
            // Runs every code from 1 to 7. Only 1, 6 and 7 set MunicipioIncidencia, to 4314902;
            // for the others it stays 0 and unspecified.
            for (sbyte exigibilidade = 1; exigibilidade <= 7; exigibilidade++)
            {
                Rps(0).Servico.ExigibilidadeISS = exigibilidade;
                nfse_digifred.tcDadosServico servico = Convertido(0).Servico;
                Assert.Equal(exigibilidade == 1 || exigibilidade == 6 || exigibilidade == 7, servico.MunicipioIncidenciaSpecified);
                Assert.Equal(servico.MunicipioIncidenciaSpecified ? 4314902 : 0, servico.MunicipioIncidencia);
            }
        }

        [Fact]
        public void Tomador_com_inscricao_so_com_endereco_no_municipio_do_prestador_e_telefone_sem_o_zero()
        {
            // The first RPS keeps inscription 67890 and the second loses it. The phone is expected
            // as 5132221111, with the leading zero removed.
            Assert.Equal("67890", Convertido(0).Tomador.IdentificacaoTomador.InscricaoMunicipal);
            Assert.Null(Convertido(1).Tomador.IdentificacaoTomador.InscricaoMunicipal);
            Assert.Equal("5132221111", Convertido(0).Tomador.Contato.Telefone);
            // Without an address, the first RPS loses its inscription as well.
            Rps(0).Tomador.Endereco = null;
            Assert.Null(Convertido(0).Tomador.IdentificacaoTomador.InscricaoMunicipal);
        }

        [Fact]
        public void Numero_da_nfse_encurtado_salvo_com_numeroNotaPrefeitura_s()
        {
            // The number 202600000123 is expected to shrink to 123. retornaNumeroNfse likewise
            // turns 00057 into 57.
            string resposta = "<ConsultarLoteRpsResposta" + NS + "><Situacao>4</Situacao><ListaNfse>" + CompNfse("11222333000181", "202600000123") + "</ListaNfse></ConsultarLoteRpsResposta>";
            // A lambda, so every call converts again and sees the configuration present at that
            // moment.
            Func<string> numero = () => ((nfsetipos.ConsultarLoteRpsRespostaListaNfse)ConverteLote(resposta).Item).CompNfse.Single().Nfse.InfNfse.Numero;
            Assert.Equal("123", numero());
            Assert.Equal("57", plugins.plugin_digifred.retornaNumeroNfse("00057"));

            string pasta = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(pasta);
            // Both Cnpj values get numeroNotaPrefeitura s. The file is written into the new
            // folder, which then becomes the current directory.
            File.WriteAllText(Path.Combine(pasta, "integrador_nfse.xml"), "<?xml version=\"1.0\"?><configuracoes><empresa><cnpj>99888777000166</cnpj>" +
                "<numeroNotaPrefeitura>s</numeroNotaPrefeitura></empresa><empresa><cnpj>11222333000181</cnpj><numeroNotaPrefeitura>s</numeroNotaPrefeitura></empresa></configuracoes>");
            Directory.SetCurrentDirectory(pasta);
            try
            {
                // With the setting read from the current directory, the full 202600000123 is
                // expected to be kept.
                Assert.Equal("202600000123", numero());
            }
            finally
            {
                // Restores the working directory even if the assertion fails, so later tests that
                // read relative files still find them.
                Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            }
        }

        [Fact]
        public void E178_da_situacao_2_so_a_sua_resposta_e_os_erros_do_lote_situacao_3()
        {
            // Code E178 maps to Situacao 2. Other messages give 3, and a missing Correcao stays
            // null.
            Assert.Equal(2, ConverteLote(Mensagens("ConsultarLoteRpsResposta", "E178")).Situacao);
            nfsetipos.ConsultarLoteRpsResposta semCorrecao = ConverteLote(Mensagens("ConsultarLoteRpsResposta", "E3").Replace("<Correcao>c</Correcao>", ""));
            Assert.Equal(3, semCorrecao.Situacao);
            Assert.Null(((nfsetipos.ListaMensagemRetorno)semCorrecao.Item).MensagemRetorno.Single().Correcao);

            // Errors tied to an RPS in ListaMensagemRetornoLote are expected to come back as an
            // ordinary ListaMensagemRetorno, with Situacao 3.
            nfsetipos.ConsultarLoteRpsResposta erros = ConverteLote("<ConsultarLoteRpsResposta" + NS + "><Situacao>3</Situacao><ListaMensagemRetornoLote><MensagemRetorno>" +
                "<IdentificacaoRps><Numero>2</Numero><Serie>A</Serie><Tipo>1</Tipo></IdentificacaoRps><Codigo>E4</Codigo><Mensagem>m</Mensagem></MensagemRetorno></ListaMensagemRetornoLote></ConsultarLoteRpsResposta>");
            Assert.Equal(3, erros.Situacao);
            Assert.Equal("E4", ((nfsetipos.ListaMensagemRetorno)erros.Item).MensagemRetorno.Single().Codigo);
        }

        [Fact]
        public void EnviarLoteRps_le_as_tres_formas_de_resposta_e_da_E99_ao_que_nao_le()
        {
            // Reads a fresh lot on every call and passes the canned text saida to ServicoFixo. It
            // returns whatever the plugin writes into the ref string.
            Func<string, string> envia = saida =>
            {
                string resposta = "";
                plugin.BeltaroEnviarLoteRps(Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>("enviar.xml"), ServicoFixo(saida), Certificado, ref resposta);
                return resposta;
            };
            // An empty Correcao and a missing Correcao both add nothing, so the concatenated
            // values read E1m1 and E3m3.
            XElement lista = XElement.Parse(envia("<EnviarLoteRpsResposta" + NS + "><ListaMensagemRetorno><MensagemRetorno><Codigo>E1</Codigo><Mensagem>m1</Mensagem><Correcao></Correcao>" +
                "</MensagemRetorno><MensagemRetorno><Codigo>E2</Codigo><Mensagem>m2</Mensagem><Correcao>c2</Correcao></MensagemRetorno><MensagemRetorno><Codigo>E3</Codigo><Mensagem>m3</Mensagem></MensagemRetorno>" +
                "</ListaMensagemRetorno></EnviarLoteRpsResposta>"));
            Assert.Equal(new[] { "E1m1", "E2m2c2", "E3m3" }, lista.Descendants(NFSE + "MensagemRetorno").Select(m => m.Value));

            // A bare Erro root with no namespace is still expected to become a
            // ListaMensagemRetorno.
            XElement par = XElement.Parse(envia("<Erro><Codigo>E9</Codigo><Mensagem>m</Mensagem></Erro>"));
            Assert.Equal("E9m", par.Element(NFSE + "ListaMensagemRetorno").Value);

            XElement sucesso = XElement.Parse(envia("<EnviarLoteRpsResposta" + NS + "><NumeroLote>1</NumeroLote><DataRecebimento>2026-12-14T10:00:00</DataRecebimento><Protocolo>P1</Protocolo></EnviarLoteRpsResposta>"));
            Assert.Equal("P1", sucesso.Element(NFSE + "Protocolo").Value);

            // A root holding only NumeroLote, with no Protocolo and no messages, is expected to
            // give E99.
            XElement ilegivel = XElement.Parse(envia("<EnviarLoteRpsResposta" + NS + "><NumeroLote>1</NumeroLote></EnviarLoteRpsResposta>"));
            Assert.Equal("E99", ilegivel.Descendants(NFSE + "Codigo").Single().Value);
        }

        [Fact]
        public void Campo_obrigatorio_vazio_e_recusado_antes_do_envio()
        {
            // An empty required field makes schema validation throw XmlSchemaValidationException
            // from BeltaroEnviarLoteRps, and the message names Discriminacao.
            Rps(1).Servico.Discriminacao = "";
            string resposta = "";
            XmlSchemaValidationException erro = Assert.Throws<XmlSchemaValidationException>(() => plugin.BeltaroEnviarLoteRps(lote, UrlLivre(), Certificado, ref resposta));
            Assert.Contains("Discriminacao", erro.Message);
        }
    }
}

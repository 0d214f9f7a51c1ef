// Stand-in for the municipality's NFS-e web service (ABRASF 2.0 over SOAP 1.1), which can't be
// had here. It answers the five operations that plugin_digifred calls, checks the XML-DSig
// signatures, issues and cancels NFS-e, and keeps its state in memory while it runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace servidor_digifred
{
    public class Servidor
    {
        static readonly XNamespace SOAP = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace WS = "http://nfse.abrasf.org.br";
        static readonly XNamespace NFSE = "http://www.abrasf.org.br/nfse.xsd";
        // UF by the first two digits of the IBGE municipality code.
        static readonly string UFS = "11RO12AC13AM14RR15PA16AP17TO21MA22PI23CE24RN25PB26PE27AL28SE29BA31MG32ES33RJ35SP41PR42SC43RS50MS51MT52GO53DF";
        const int TAMANHO_PAGINA = 50;

        class Nota
        {
            public string Cnpj, Rps;
            public long Numero;
            public XElement CompNfse;
        }

        class Lote
        {
            public string Protocolo, Cnpj, NumeroLote;
            public XElement LoteRps, Erros;
            public List<Nota> Notas;
        }

        readonly HttpListener ouvinte = new HttpListener();
        readonly List<Lote> lotes = new List<Lote>();
        readonly List<Nota> notas = new List<Nota>();

        public Servidor(string prefixo)
        {
            ouvinte.Prefixes.Add(prefixo);
        }

        public void Inicia()
        {
            ouvinte.Start();
            new Thread(() =>
            {
                while (ouvinte.IsListening)
                {
                    HttpListenerContext contexto;
                    try { contexto = ouvinte.GetContext(); }
                    catch (HttpListenerException) { return; }
                    catch (ObjectDisposedException) { return; }
                    Atende(contexto);
                }
            }) { IsBackground = true }.Start();
        }

        public void Para()
        {
            ouvinte.Close();
        }

        void Atende(HttpListenerContext contexto)
        {
            XElement corpo;
            try
            {
                XElement pedido = XDocument.Load(contexto.Request.InputStream).Root.Element(SOAP + "Body").Elements().First();
                string operacao = pedido.Name.LocalName.Replace("Request", "");
                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + operacao);
                string dados = pedido.Elements().First(e => e.Name.LocalName == "nfseDadosMsg").Value;
                string resposta;
                lock (this)
                    resposta = Executa(operacao, dados).ToString(SaveOptions.DisableFormatting);
                corpo = new XElement(WS + (operacao + "Response"), new XElement(WS + "outputXML", resposta));
            }
            catch (Exception e)
            {
                contexto.Response.StatusCode = 500;
                corpo = new XElement(SOAP + "Fault", new XElement("faultcode", "soap:Client"), new XElement("faultstring", e.Message));
            }
            byte[] saida = Encoding.UTF8.GetBytes(new XElement(SOAP + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", SOAP), new XElement(SOAP + "Body", corpo)).ToString(SaveOptions.DisableFormatting));
            contexto.Response.ContentType = "text/xml; charset=utf-8";
            contexto.Response.ContentLength64 = saida.Length;
            contexto.Response.OutputStream.Write(saida, 0, saida.Length);
            contexto.Response.Close();
        }

        XElement Executa(string operacao, string dados)
        {
            XmlDocument assinado = new XmlDocument();
            assinado.PreserveWhitespace = true;
            assinado.LoadXml(dados);
            XElement envio = XElement.Parse(dados);
            switch (operacao)
            {
                case "RecepcionarLoteRps": return RecepcionarLoteRps(envio, assinado);
                case "ConsultarLoteRps": return ConsultarLoteRps(envio);
                case "ConsultarNfsePorRps": return ConsultarNfsePorRps(envio);
                case "ConsultarNfsePorFaixa": return ConsultarNfsePorFaixa(envio);
                case "CancelarNfse": return CancelarNfse(envio, assinado);
            }
            throw new InvalidOperationException("Operação desconhecida: " + operacao);
        }

        XElement RecepcionarLoteRps(XElement envio, XmlDocument assinado)
        {
            XElement loteRps = envio.Element(NFSE + "LoteRps");
            if (!Assinado(assinado, "LoteRps") || !Assinado(assinado, "InfDeclaracaoPrestacaoServico"))
                return Erro("EnviarLoteRpsResposta", "E1", "Assinatura do lote ou de um RPS ausente ou inválida.", "Assine o LoteRps e cada InfDeclaracaoPrestacaoServico com o certificado do prestador.");
            string cnpj = Documento(loteRps), numeroLote = (string)loteRps.Element(NFSE + "NumeroLote");
            if (lotes.Any(l => l.Cnpj == cnpj && l.NumeroLote == numeroLote))
                return Erro("EnviarLoteRpsResposta", "E2", "Lote " + numeroLote + " já enviado por este prestador.", "Envie o lote com outro NumeroLote.");
            Lote lote = new Lote { Protocolo = (lotes.Count + 1).ToString("D15"), Cnpj = cnpj, NumeroLote = numeroLote, LoteRps = loteRps };
            lotes.Add(lote);
            return new XElement(NFSE + "EnviarLoteRpsResposta",
                new XElement(NFSE + "NumeroLote", numeroLote),
                new XElement(NFSE + "DataRecebimento", DataHora()),
                new XElement(NFSE + "Protocolo", lote.Protocolo));
        }

        XElement ConsultarLoteRps(XElement envio)
        {
            string cnpj = Documento(envio.Element(NFSE + "Prestador")), protocolo = (string)envio.Element(NFSE + "Protocolo");
            Lote lote = lotes.FirstOrDefault(l => l.Protocolo == protocolo && l.Cnpj == cnpj);
            if (lote == null)
            {
                XElement erro = Erro("ConsultarLoteRpsResposta", "E3", "Protocolo " + protocolo + " não encontrado para este prestador.", "Informe o protocolo recebido no envio do lote.");
                erro.AddFirst(new XElement(NFSE + "Situacao", 1));
                return erro;
            }
            if (lote.Notas == null && lote.Erros == null)
                Processa(lote);
            if (lote.Erros != null)
                return new XElement(NFSE + "ConsultarLoteRpsResposta", new XElement(NFSE + "Situacao", 3), lote.Erros);
            return new XElement(NFSE + "ConsultarLoteRpsResposta", new XElement(NFSE + "Situacao", 4),
                new XElement(NFSE + "ListaNfse", lote.Notas.Select(n => n.CompNfse)));
        }

        /// <summary>
        /// Refuses the whole lote when the prestador already has an NFS-e for any of its RPS;
        /// otherwise issues one NFS-e per RPS.
        /// </summary>
        void Processa(Lote lote)
        {
            List<XElement> listaRps = lote.LoteRps.Element(NFSE + "ListaRps").Elements(NFSE + "Rps").ToList();
            List<XElement> erros = new List<XElement>();
            foreach (XElement rps in listaRps)
            {
                XElement inf = rps.Element(NFSE + "InfDeclaracaoPrestacaoServico");
                XElement identificacao = inf.Element(NFSE + "Rps").Element(NFSE + "IdentificacaoRps");
                string cnpj = Documento(inf.Element(NFSE + "Prestador")), chave = ChaveRps(identificacao);
                if (notas.Any(n => n.Cnpj == cnpj && n.Rps == chave))
                    erros.Add(new XElement(NFSE + "MensagemRetorno", identificacao,
                        new XElement(NFSE + "Codigo", "E4"),
                        new XElement(NFSE + "Mensagem", "RPS " + (string)identificacao.Element(NFSE + "Numero") + " já convertido em NFS-e.")));
            }
            if (erros.Count > 0)
            {
                lote.Erros = new XElement(NFSE + "ListaMensagemRetornoLote", erros);
                return;
            }
            lote.Notas = listaRps.Select(Emite).ToList();
        }

        Nota Emite(XElement rps)
        {
            XElement inf = rps.Element(NFSE + "InfDeclaracaoPrestacaoServico");
            XElement servico = inf.Element(NFSE + "Servico");
            XElement valores = servico.Element(NFSE + "Valores");
            Func<string, decimal> valor = nome => (decimal?)valores.Element(NFSE + nome) ?? 0m;

            string cnpj = Documento(inf.Element(NFSE + "Prestador"));
            long numero = notas.Count(n => n.Cnpj == cnpj) + 1;
            decimal baseCalculo = valor("ValorServicos") - valor("ValorDeducoes") - valor("DescontoIncondicionado");
            decimal aliquota = valor("Aliquota");
            decimal valorIss = Math.Round(baseCalculo * aliquota / 100m, 2);
            decimal retencoes = valor("ValorPis") + valor("ValorCofins") + valor("ValorInss") + valor("ValorIr") + valor("ValorCsll") + valor("OutrasRetencoes");
            decimal valorLiquido = valor("ValorServicos") - retencoes - ((int)servico.Element(NFSE + "IssRetido") == 1 ? valorIss : 0m)
                - valor("DescontoIncondicionado") - valor("DescontoCondicionado");
            int codigoMunicipio = (int)servico.Element(NFSE + "CodigoMunicipio");
            int uf = UFS.IndexOf((codigoMunicipio / 100000).ToString());

            Nota nota = new Nota
            {
                Cnpj = cnpj,
                Numero = numero,
                Rps = ChaveRps(inf.Element(NFSE + "Rps").Element(NFSE + "IdentificacaoRps")),
                CompNfse = new XElement(NFSE + "CompNfse", new XElement(NFSE + "Nfse", new XAttribute("versao", "2.00"),
                    new XElement(NFSE + "InfNfse", new XAttribute("Id", "nfse" + numero),
                        new XElement(NFSE + "Numero", numero),
                        new XElement(NFSE + "CodigoVerificacao", Guid.NewGuid().ToString("N").Substring(0, 9).ToUpper()),
                        new XElement(NFSE + "DataEmissao", DataHora()),
                        new XElement(NFSE + "ValoresNfse",
                            new XElement(NFSE + "BaseCalculo", baseCalculo.ToString("0.00")),
                            aliquota > 0 ? new XElement(NFSE + "Aliquota", aliquota.ToString("0.00##")) : null,
                            aliquota > 0 ? new XElement(NFSE + "ValorIss", valorIss.ToString("0.00")) : null,
                            new XElement(NFSE + "ValorLiquidoNfse", valorLiquido.ToString("0.00"))),
                        new XElement(NFSE + "OrgaoGerador",
                            new XElement(NFSE + "CodigoMunicipio", codigoMunicipio),
                            new XElement(NFSE + "Uf", uf >= 0 ? UFS.Substring(uf + 2, 2) : "")),
                        new XElement(NFSE + "DeclaracaoPrestacaoServico", rps.Elements()))))
            };
            notas.Add(nota);
            return nota;
        }

        XElement ConsultarNfsePorRps(XElement envio)
        {
            string cnpj = Documento(envio.Element(NFSE + "Prestador")), rps = ChaveRps(envio.Element(NFSE + "IdentificacaoRps"));
            Nota nota = notas.FirstOrDefault(n => n.Cnpj == cnpj && n.Rps == rps);
            if (nota == null)
                return Erro("ConsultarNfseRpsResposta", "E5", "Não há NFS-e deste prestador para o RPS informado.", "Confira o número, a série e o tipo do RPS.");
            return new XElement(NFSE + "ConsultarNfseRpsResposta", nota.CompNfse);
        }

        XElement ConsultarNfsePorFaixa(XElement envio)
        {
            string cnpj = Documento(envio.Element(NFSE + "Prestador"));
            XElement faixa = envio.Element(NFSE + "Faixa");
            long inicial = (long)faixa.Element(NFSE + "NumeroNfseInicial");
            long final = (long?)faixa.Element(NFSE + "NumeroNfseFinal") ?? long.MaxValue;
            int pagina = (int?)envio.Element(NFSE + "Pagina") ?? 1;
            List<Nota> naFaixa = notas.Where(n => n.Cnpj == cnpj && n.Numero >= inicial && n.Numero <= final).OrderBy(n => n.Numero).ToList();
            List<Nota> daPagina = naFaixa.Skip((pagina - 1) * TAMANHO_PAGINA).Take(TAMANHO_PAGINA).ToList();
            if (daPagina.Count == 0)
                return Erro("ConsultarNfseFaixaResposta", "E5", "Não há NFS-e deste prestador na faixa e página informadas.", "Confira a faixa de números e a página.");
            return new XElement(NFSE + "ConsultarNfseFaixaResposta", new XElement(NFSE + "ListaNfse",
                daPagina.Select(n => n.CompNfse),
                naFaixa.Count > pagina * TAMANHO_PAGINA ? new XElement(NFSE + "ProximaPagina", pagina + 1) : null));
        }

        XElement CancelarNfse(XElement envio, XmlDocument assinado)
        {
            if (!Assinado(assinado, "InfPedidoCancelamento"))
                return Erro("CancelarNfseResposta", "E1", "Assinatura do pedido de cancelamento ausente ou inválida.", "Assine o InfPedidoCancelamento com o certificado do prestador.");
            XElement pedido = envio.Element(NFSE + "Pedido");
            XElement identificacao = pedido.Element(NFSE + "InfPedidoCancelamento").Element(NFSE + "IdentificacaoNfse");
            string cnpj = Documento(identificacao);
            long numero = (long)identificacao.Element(NFSE + "Numero");
            Nota nota = notas.FirstOrDefault(n => n.Cnpj == cnpj && n.Numero == numero);
            if (nota == null)
                return Erro("CancelarNfseResposta", "E5", "NFS-e " + numero + " não encontrada para este prestador.", "Confira o número da NFS-e e o CNPJ do prestador.");
            if (nota.CompNfse.Element(NFSE + "NfseCancelamento") != null)
                return Erro("CancelarNfseResposta", "E6", "NFS-e " + numero + " já cancelada.", null);
            XElement cancelamento = new XElement(NFSE + "NfseCancelamento", new XAttribute("versao", "2.00"),
                new XElement(NFSE + "Confirmacao", pedido, new XElement(NFSE + "DataHora", DataHora())));
            nota.CompNfse.Add(cancelamento);
            return new XElement(NFSE + "CancelarNfseResposta", new XElement(NFSE + "RetCancelamento", cancelamento));
        }

        /// <summary>
        /// True when every element named tag is followed by a valid XML-DSig signature that
        /// references it, checked against the certificate in its KeyInfo.
        /// </summary>
        static bool Assinado(XmlDocument documento, string tag)
        {
            XmlNodeList elementos = documento.GetElementsByTagName(tag, NFSE.NamespaceName);
            if (elementos.Count == 0)
                return false;
            foreach (XmlElement elemento in elementos)
            {
                XmlElement assinatura = elemento.NextSibling as XmlElement;
                if (assinatura == null || assinatura.LocalName != "Signature" || assinatura.NamespaceURI != SignedXml.XmlDsigNamespaceUrl)
                    return false;
                SignedXml verificador = new SignedXml(documento);
                verificador.LoadXml(assinatura);
                if (verificador.SignedInfo.References.Count != 1 || ((Reference)verificador.SignedInfo.References[0]).Uri != "#" + elemento.GetAttribute("Id"))
                    return false;
                X509Certificate2 certificado = verificador.KeyInfo.OfType<KeyInfoX509Data>()
                    .SelectMany(dados => dados.Certificates.Cast<X509Certificate2>()).FirstOrDefault();
                if (certificado == null || !verificador.CheckSignature(certificado, true))
                    return false;
            }
            return true;
        }

        static XElement Erro(string resposta, string codigo, string mensagem, string correcao)
        {
            return new XElement(NFSE + resposta, new XElement(NFSE + "ListaMensagemRetorno", new XElement(NFSE + "MensagemRetorno",
                new XElement(NFSE + "Codigo", codigo),
                new XElement(NFSE + "Mensagem", mensagem),
                correcao == null ? null : new XElement(NFSE + "Correcao", correcao))));
        }

        /// <summary>
        /// The Cnpj or Cpf inside the element's CpfCnpj.
        /// </summary>
        static string Documento(XElement elemento)
        {
            return elemento.Element(NFSE + "CpfCnpj").Elements().First().Value;
        }

        static string ChaveRps(XElement identificacao)
        {
            return string.Join("/", identificacao.Elements().Select(e => e.Value.Trim()));
        }

        static string DataHora()
        {
            return DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
        }
    }
}

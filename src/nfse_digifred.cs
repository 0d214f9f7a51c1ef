/*
 * Describes, as classes for XmlSerializer, the request messages sent to the municipal service and
 * the replies read back from it. Each request root carries the shared tc* types down to the RPS
 * data. Each reply root keeps its result in an object Item whose runtime type is chosen by the
 * name of the child element. For optional int, decimal and sbyte members, a paired ...Specified
 * flag decides whether the element is written, and it is set when the element is read. Classes
 * with no members keep only the presence of their element, because its children are skipped on
 * reading.
 */
using System;
using System.Xml.Serialization;

// The municipal web service's messages (ABRASF 2.0), as plugin_digifred reads and writes them
// with XmlSerializer. Only the types and members that the plug-in uses are here; members follow
// the schema's element order (nfse_digifred.xsd).
namespace nfse_digifred
{
    /// <summary>
    /// Member names must equal the element names listed on tcCpfCnpj.Item, since XmlSerializer maps
    /// each enum value to the element of the same name.
    /// </summary>
    public enum ItemChoiceType { Cnpj, Cpf }

    /// <summary>
    /// Selects between the two element names of EnviarLoteRpsResposta.Item, in the same way as
    /// ItemChoiceType.
    /// </summary>
    public enum ItemChoiceType2 { ListaMensagemRetorno, NumeroLote }

    /// <summary>
    /// Holds one document number, written either as Cnpj or as Cpf. ItemElementName defaults to
    /// Cnpj, the enum's first value, so a number set without choosing the identifier is written as
    /// a Cnpj element.
    /// </summary>
    public class tcCpfCnpj
    {
        [XmlElement("Cnpj", typeof(string))]
        [XmlElement("Cpf", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item { get; set; }
        /// <summary>
        /// Not an element of its own: on writing it selects the element name for Item, and on
        /// reading the serializer sets it from the element it finds.
        /// </summary>
        [XmlIgnore]
        public ItemChoiceType ItemElementName { get; set; }
    }

    public class tcEndereco
    {
        public string Endereco { get; set; }
        public string Numero { get; set; }
        public string Complemento { get; set; }
        public string Bairro { get; set; }
        public int CodigoMunicipio { get; set; }
        /// <summary>
        /// When this flag is false, CodigoMunicipio is left out of the XML whatever its value; for
        /// example, CodigoMunicipio 0 with the flag unset writes no element. Reading sets the flag
        /// to true when the element is present.
        /// </summary>
        [XmlIgnore]
        public bool CodigoMunicipioSpecified { get; set; }
        public string Uf { get; set; }
        public int CodigoPais { get; set; }
        [XmlIgnore]
        public bool CodigoPaisSpecified { get; set; }
        public string Cep { get; set; }
    }

    public class tcContato
    {
        public string Telefone { get; set; }
        public string Email { get; set; }
    }

    /// <summary>
    /// CodigoMunicipio has no Specified flag, so it is always written, as 0 when it was never set.
    /// </summary>
    public class tcIdentificacaoOrgaoGerador
    {
        public int CodigoMunicipio { get; set; }
        public string Uf { get; set; }
    }

    public class tcIdentificacaoRps
    {
        public string Numero { get; set; }
        public string Serie { get; set; }
        /// <summary>
        /// Tipo has no flag and is always written, as a number from -128 to 127.
        /// </summary>
        public sbyte Tipo { get; set; }
    }

    public class tcIdentificacaoPrestador
    {
        public tcCpfCnpj CpfCnpj { get; set; }
        public string InscricaoMunicipal { get; set; }
    }

    public class tcIdentificacaoTomador
    {
        public tcCpfCnpj CpfCnpj { get; set; }
        public string InscricaoMunicipal { get; set; }
    }

    public class tcDadosTomador
    {
        public tcIdentificacaoTomador IdentificacaoTomador { get; set; }
        public string RazaoSocial { get; set; }
        public tcEndereco Endereco { get; set; }
        public tcContato Contato { get; set; }
    }

    /// <summary>
    /// With no members, a non-null instance writes an empty Intermediario element and null writes
    /// none; reading keeps only whether the element was there.
    /// </summary>
    public class tcDadosIntermediario
    {
    }

    /// <summary>
    /// Only ValorServicos is always written; every other amount needs its Specified flag set to
    /// true. Decimals keep their scale, so 150.50m is written as 150.50.
    /// </summary>
    public class tcValoresDeclaracaoServico
    {
        public decimal ValorServicos { get; set; }
        public decimal ValorDeducoes { get; set; }
        [XmlIgnore]
        public bool ValorDeducoesSpecified { get; set; }
        public decimal ValorPis { get; set; }
        [XmlIgnore]
        public bool ValorPisSpecified { get; set; }
        public decimal ValorCofins { get; set; }
        [XmlIgnore]
        public bool ValorCofinsSpecified { get; set; }
        public decimal ValorInss { get; set; }
        [XmlIgnore]
        public bool ValorInssSpecified { get; set; }
        public decimal ValorIr { get; set; }
        [XmlIgnore]
        public bool ValorIrSpecified { get; set; }
        public decimal ValorCsll { get; set; }
        [XmlIgnore]
        public bool ValorCsllSpecified { get; set; }
        public decimal OutrasRetencoes { get; set; }
        [XmlIgnore]
        public bool OutrasRetencoesSpecified { get; set; }
        public decimal ValorIss { get; set; }
        [XmlIgnore]
        public bool ValorIssSpecified { get; set; }
        public decimal Aliquota { get; set; }
        [XmlIgnore]
        public bool AliquotaSpecified { get; set; }
        public decimal DescontoIncondicionado { get; set; }
        [XmlIgnore]
        public bool DescontoIncondicionadoSpecified { get; set; }
        public decimal DescontoCondicionado { get; set; }
        [XmlIgnore]
        public bool DescontoCondicionadoSpecified { get; set; }
    }

    public class tcDadosServico
    {
        public tcValoresDeclaracaoServico Valores { get; set; }
        public sbyte IssRetido { get; set; }
        public sbyte ResponsavelRetencao { get; set; }
        [XmlIgnore]
        public bool ResponsavelRetencaoSpecified { get; set; }
        public string ItemListaServico { get; set; }
        public int CodigoCnae { get; set; }
        [XmlIgnore]
        public bool CodigoCnaeSpecified { get; set; }
        public string CodigoTributacaoMunicipio { get; set; }
        public string Discriminacao { get; set; }
        /// <summary>
        /// CodigoMunicipio and ExigibilidadeISS have no flag and are always written. CodigoPais is
        /// a string here, unlike the int in tcEndereco, so it is left out only when null.
        /// </summary>
        public int CodigoMunicipio { get; set; }
        public string CodigoPais { get; set; }
        public sbyte ExigibilidadeISS { get; set; }
        public int MunicipioIncidencia { get; set; }
        [XmlIgnore]
        public bool MunicipioIncidenciaSpecified { get; set; }
        public string NumeroProcesso { get; set; }
    }

    public class tcInfRps
    {
        public tcIdentificacaoRps IdentificacaoRps { get; set; }
        /// <summary>
        /// DataType date writes only the calendar date, in yyyy-MM-dd form; any time of day is
        /// dropped.
        /// </summary>
        [XmlElement(DataType = "date")]
        public DateTime DataEmissao { get; set; }
        public sbyte Status { get; set; }
        /// <summary>
        /// Left out of the XML when null, as is every reference member in these classes.
        /// </summary>
        public tcIdentificacaoRps RpsSubstituido { get; set; }
    }

    public class tcInfDeclaracaoPrestacaoServico
    {
        public tcInfRps Rps { get; set; }
        [XmlElement(DataType = "date")]
        public DateTime Competencia { get; set; }
        public tcDadosServico Servico { get; set; }
        public tcIdentificacaoPrestador Prestador { get; set; }
        public tcDadosTomador Tomador { get; set; }
        public tcDadosIntermediario Intermediario { get; set; }
        public sbyte RegimeEspecialTributacao { get; set; }
        [XmlIgnore]
        public bool RegimeEspecialTributacaoSpecified { get; set; }
        public sbyte OptanteSimplesNacional { get; set; }
        public sbyte IncentivoFiscal { get; set; }
        /// <summary>
        /// Written as an attribute of InfDeclaracaoPrestacaoServico rather than as an element, and
        /// left out when null.
        /// </summary>
        [XmlAttribute]
        public string Id { get; set; }
    }

    public class tcDeclaracaoPrestacaoServico
    {
        public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico { get; set; }
    }

    /// <summary>
    /// QuantidadeRps is a separate value: nothing in this class derives it from ListaRps, so it is
    /// written exactly as set.
    /// </summary>
    public class tcLoteRps
    {
        public string NumeroLote { get; set; }
        public tcCpfCnpj CpfCnpj { get; set; }
        public string InscricaoMunicipal { get; set; }
        public int QuantidadeRps { get; set; }
        /// <summary>
        /// Written as a ListaRps element wrapping one Rps element per array entry; with IsNullable
        /// false, a null entry gets no element.
        /// </summary>
        [XmlArrayItem("Rps", IsNullable = false)]
        public tcDeclaracaoPrestacaoServico[] ListaRps { get; set; }
        [XmlAttribute]
        public string Id { get; set; }
        /// <summary>
        /// The lower-case property name is used as is, so the attribute is named versao.
        /// </summary>
        [XmlAttribute]
        public string versao { get; set; }
    }

    public class tcValoresNfse
    {
        public decimal BaseCalculo { get; set; }
        [XmlIgnore]
        public bool BaseCalculoSpecified { get; set; }
        public decimal Aliquota { get; set; }
        [XmlIgnore]
        public bool AliquotaSpecified { get; set; }
        public decimal ValorIss { get; set; }
        [XmlIgnore]
        public bool ValorIssSpecified { get; set; }
        public decimal ValorLiquidoNfse { get; set; }
    }

    public class tcInfNfse
    {
        public string Numero { get; set; }
        public string CodigoVerificacao { get; set; }
        /// <summary>
        /// Without a DataType, this DateTime is read and written as a full date and time, unlike
        /// the date-only fields of tcInfRps.
        /// </summary>
        public DateTime DataEmissao { get; set; }
        public tcValoresNfse ValoresNfse { get; set; }
        public decimal ValorCredito { get; set; }
        [XmlIgnore]
        public bool ValorCreditoSpecified { get; set; }
        public tcEndereco EnderecoPrestadorServico { get; set; }
        public tcIdentificacaoOrgaoGerador OrgaoGerador { get; set; }
        public tcDeclaracaoPrestacaoServico DeclaracaoPrestacaoServico { get; set; }
        [XmlAttribute]
        public string Id { get; set; }
    }

    public class tcNfse
    {
        public tcInfNfse InfNfse { get; set; }
    }

    public class tcCompNfse
    {
        public tcNfse Nfse { get; set; }
    }

    public class tcIdentificacaoNfse
    {
        public string Numero { get; set; }
        public tcCpfCnpj CpfCnpj { get; set; }
        public string InscricaoMunicipal { get; set; }
        public int CodigoMunicipio { get; set; }
    }

    public class tcInfPedidoCancelamento
    {
        public tcIdentificacaoNfse IdentificacaoNfse { get; set; }
        public sbyte CodigoCancelamento { get; set; }
        [XmlIgnore]
        public bool CodigoCancelamentoSpecified { get; set; }
        [XmlAttribute]
        public string Id { get; set; }
    }

    public class tcPedidoCancelamento
    {
        public tcInfPedidoCancelamento InfPedidoCancelamento { get; set; }
    }

    public class tcConfirmacaoCancelamento
    {
        public tcPedidoCancelamento Pedido { get; set; }
        public DateTime DataHora { get; set; }
    }

    /// <summary>
    /// XmlType names the type NfseCancelamento, which becomes the element name of each entry in the
    /// tcCancelamentoNfse array under RetCancelamento in CancelarNfseResposta.
    /// </summary>
    [XmlType("NfseCancelamento")]
    public class tcCancelamentoNfse
    {
        public tcConfirmacaoCancelamento Confirmacao { get; set; }
    }

    public class tcMensagemRetorno
    {
    }

    public class tcMensagemRetornoLote
    {
    }

    /// <summary>
    /// The error list's content is not mapped, so reading it yields an empty object and only the
    /// fact that an error list came back is known.
    /// </summary>
    public class ListaMensagemRetorno
    {
    }

    /// <summary>
    /// The root element is named after the class, and every child element without a namespace of
    /// its own is written and read in the same namespace as this root.
    /// </summary>
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class EnviarLoteRpsEnvio
    {
        public tcLoteRps LoteRps { get; set; }
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class EnviarLoteRpsSincronoEnvio
    {
        public tcLoteRps LoteRps { get; set; }
    }

    /// <summary>
    /// Item is a string when the reply carries NumeroLote, and a ListaMensagemRetorno when it
    /// carries the error list; ItemElementName says which. Other elements of the reply have no
    /// member here and are skipped.
    /// </summary>
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class EnviarLoteRpsResposta
    {
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [XmlElement("NumeroLote", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public object Item { get; set; }
        [XmlIgnore]
        public ItemChoiceType2 ItemElementName { get; set; }
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class ConsultarLoteRpsEnvio
    {
        public tcIdentificacaoPrestador Prestador { get; set; }
        public string Protocolo { get; set; }
    }

    public class ConsultarLoteRpsRespostaListaNfse
    {
        [XmlElement("CompNfse")]
        public tcCompNfse[] CompNfse { get; set; }
    }

    /// <summary>
    /// Situacao has no flag and reads as 0 when absent. Item needs no choice identifier because
    /// each of its three element names maps to a different type, so callers tell them apart with a
    /// type test.
    /// </summary>
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class ConsultarLoteRpsResposta
    {
        public sbyte Situacao { get; set; }
        [XmlElement("ListaNfse", typeof(ConsultarLoteRpsRespostaListaNfse))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [XmlElement("ListaMensagemRetornoLote", typeof(tcMensagemRetornoLote[]))]
        public object Item { get; set; }
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class ConsultarNfseRpsEnvio
    {
        public tcIdentificacaoRps IdentificacaoRps { get; set; }
        public tcIdentificacaoPrestador Prestador { get; set; }
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class ConsultarNfseRpsResposta
    {
        /// <summary>
        /// Item is either a single tcCompNfse or an array of tcMensagemRetorno, chosen by the
        /// element name.
        /// </summary>
        [XmlElement("CompNfse", typeof(tcCompNfse))]
        [XmlElement("ListaMensagemRetorno", typeof(tcMensagemRetorno[]))]
        public object Item { get; set; }
    }

    public class ConsultarNfseFaixaEnvioFaixa
    {
        public string NumeroNfseInicial { get; set; }
        public string NumeroNfseFinal { get; set; }
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class ConsultarNfseFaixaEnvio
    {
        public tcIdentificacaoPrestador Prestador { get; set; }
        public ConsultarNfseFaixaEnvioFaixa Faixa { get; set; }
        /// <summary>
        /// Pagina is text, so it is left out when null.
        /// </summary>
        public string Pagina { get; set; }
    }

    public class ConsultarNfseFaixaRespostaListaNfse
    {
        [XmlElement("CompNfse")]
        public tcCompNfse[] CompNfse { get; set; }
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class ConsultarNfseFaixaResposta
    {
        [XmlElement("ListaNfse", typeof(ConsultarNfseFaixaRespostaListaNfse))]
        [XmlElement("ListaMensagemRetorno", typeof(tcMensagemRetorno[]))]
        public object Item { get; set; }
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class CancelarNfseEnvio
    {
        public tcPedidoCancelamento Pedido { get; set; }
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class CancelarNfseResposta
    {
        /// <summary>
        /// A RetCancelamento element becomes an array whose entries are its NfseCancelamento
        /// children, named by the XmlType on tcCancelamentoNfse.
        /// </summary>
        [XmlElement("RetCancelamento", typeof(tcCancelamentoNfse[]))]
        [XmlElement("ListaMensagemRetorno", typeof(tcMensagemRetorno[]))]
        public object Item { get; set; }
    }
}

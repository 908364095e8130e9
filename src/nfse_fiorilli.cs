/*
 * Request classes that are serialized with XmlSerializer into the ABRASF 2.01 messages for the web
 * service. Every type is mapped to the ABRASF namespace by XmlType, while each root class's own
 * element comes from XmlRoot with an empty namespace. A value-type field paired with an
 * XmlIgnore'd bool whose name ends in Specified is written only when that flag is true; value-type
 * fields without such a flag are always written, even as 0. Most classes share names and shape
 * with the nfsetipos input classes but are distinct types, so an nfsetipos object cannot be
 * serialized as one of these directly.
 */
using System;
using System.Xml.Serialization;

// Pedidos ao web service da prefeitura (ABRASF 2.01), serializados pelo plug-in.
namespace nfse_fiorilli
{
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "", IsNullable = false)]
    public class EnviarLoteRpsSincronoEnvio
    {
        /// <summary>
        /// A null reference member such as LoteRps is left out of the output instead of being
        /// written empty.
        /// </summary>
        public tcLoteRps LoteRps;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "", IsNullable = false)]
    public class ConsultarLoteRpsEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public string Protocolo;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "", IsNullable = false)]
    public class ConsultarNfseRpsEnvio
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public tcIdentificacaoPrestador Prestador;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "", IsNullable = false)]
    public class ConsultarNfseFaixaEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public ConsultarNfseFaixaEnvioFaixa Faixa;
        /// <summary>
        /// An int with no Specified flag, so Pagina is always sent, as 0 when never set.
        /// </summary>
        public int Pagina;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class ConsultarNfseFaixaEnvioFaixa
    {
        public string NumeroNfseInicial;
        public string NumeroNfseFinal;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "", IsNullable = false)]
    public class CancelarNfseEnvio
    {
        public tcPedidoCancelamento Pedido;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "", IsNullable = false)]
    public class SubstituirNfseEnvio
    {
        public SubstituirNfseEnvioSubstituicaoNfse SubstituicaoNfse;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class SubstituirNfseEnvioSubstituicaoNfse
    {
        /// <summary>
        /// A null attribute is not written, so an unset Id leaves the element without one.
        /// </summary>
        [XmlAttribute]
        public string Id;
        public tcPedidoCancelamento Pedido;
        public tcDeclaracaoPrestacaoServico Rps;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcPedidoCancelamento
    {
        public tcInfPedidoCancelamento InfPedidoCancelamento;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcInfPedidoCancelamento
    {
        [XmlAttribute]
        public string Id;
        public tcIdentificacaoNfse IdentificacaoNfse;
        public sbyte CodigoCancelamento;
        /// <summary>
        /// CodigoCancelamento is sent only when this flag is true; setting the code alone, e.g. to
        /// 1, still leaves it out of the request.
        /// </summary>
        [XmlIgnore]
        public bool CodigoCancelamentoSpecified;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcIdentificacaoNfse
    {
        public string Numero;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        /// <summary>
        /// Always written, as 0 when not set.
        /// </summary>
        public int CodigoMunicipio;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcCpfCnpj
    {
        /// <summary>
        /// Two separate strings, each written only when non-null, so the output can hold Cpf, Cnpj,
        /// both or neither; the nfsetipos input class holds a single choice Item instead.
        /// </summary>
        public string Cpf;
        public string Cnpj;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcIdentificacaoPrestador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcIdentificacaoRps
    {
        public string Numero;
        public string Serie;
        public sbyte Tipo;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcLoteRps
    {
        [XmlAttribute]
        public string Id;
        [XmlAttribute]
        public string versao;
        public string NumeroLote;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        /// <summary>
        /// Independent of ListaRps; nothing here keeps the count equal to the array length.
        /// </summary>
        public int QuantidadeRps;
        /// <summary>
        /// Written as a ListaRps element with one Rps child per entry; with IsNullable false, a
        /// null entry writes no element.
        /// </summary>
        [XmlArrayItem("Rps", IsNullable = false)]
        public tcDeclaracaoPrestacaoServico[] ListaRps;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcDeclaracaoPrestacaoServico
    {
        public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcInfDeclaracaoPrestacaoServico
    {
        [XmlAttribute]
        public string Id;
        public tcInfRps Rps;
        /// <summary>
        /// DataType date writes only the yyyy-MM-dd part and drops the time of day.
        /// </summary>
        [XmlElement(DataType = "date")]
        public DateTime Competencia;
        public tcDadosServico Servico;
        public tcIdentificacaoPrestador Prestador;
        public tcDadosTomador Tomador;
        /// <summary>
        /// tcDadosIntermediario has no members, so a non-null value writes an empty Intermediario
        /// element and null writes none.
        /// </summary>
        public tcDadosIntermediario Intermediario;
        public sbyte RegimeEspecialTributacao;
        [XmlIgnore]
        public bool RegimeEspecialTributacaoSpecified;
        public sbyte OptanteSimplesNacional;
        public sbyte IncentivoFiscal;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcInfRps
    {
        [XmlAttribute]
        public string Id;
        public tcIdentificacaoRps IdentificacaoRps;
        [XmlElement(DataType = "date")]
        public DateTime DataEmissao;
        public sbyte Status;
        public tcIdentificacaoRps RpsSubstituido;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcDadosServico
    {
        public tcValoresDeclaracaoServico Valores;
        /// <summary>
        /// The sbyte fields IssRetido and ExigibilidadeISS have no flag and are always sent;
        /// ResponsavelRetencao is sent only when its flag is set.
        /// </summary>
        public sbyte IssRetido;
        public sbyte ResponsavelRetencao;
        [XmlIgnore]
        public bool ResponsavelRetencaoSpecified;
        public string ItemListaServico;
        public int CodigoCnae;
        [XmlIgnore]
        public bool CodigoCnaeSpecified;
        public string CodigoTributacaoMunicipio;
        public string Discriminacao;
        public int CodigoMunicipio;
        public string CodigoPais;
        public sbyte ExigibilidadeISS;
        public int MunicipioIncidencia;
        [XmlIgnore]
        public bool MunicipioIncidenciaSpecified;
        public string NumeroProcesso;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcValoresDeclaracaoServico
    {
        /// <summary>
        /// The only amount with no flag, so it is always sent; a decimal is written in invariant
        /// form with a dot and keeps its own scale, e.g. 1500.5m gives 1500.5 and 1500.50m gives
        /// 1500.50.
        /// </summary>
        public decimal ValorServicos;
        /// <summary>
        /// Each amount from here on is sent only when its Specified flag is true; e.g. Aliquota 2.5
        /// with AliquotaSpecified false sends nothing.
        /// </summary>
        public decimal ValorDeducoes;
        [XmlIgnore]
        public bool ValorDeducoesSpecified;
        public decimal ValorPis;
        [XmlIgnore]
        public bool ValorPisSpecified;
        public decimal ValorCofins;
        [XmlIgnore]
        public bool ValorCofinsSpecified;
        public decimal ValorInss;
        [XmlIgnore]
        public bool ValorInssSpecified;
        public decimal ValorIr;
        [XmlIgnore]
        public bool ValorIrSpecified;
        public decimal ValorCsll;
        [XmlIgnore]
        public bool ValorCsllSpecified;
        public decimal OutrasRetencoes;
        [XmlIgnore]
        public bool OutrasRetencoesSpecified;
        public decimal ValorIss;
        [XmlIgnore]
        public bool ValorIssSpecified;
        public decimal Aliquota;
        [XmlIgnore]
        public bool AliquotaSpecified;
        public decimal DescontoIncondicionado;
        [XmlIgnore]
        public bool DescontoIncondicionadoSpecified;
        public decimal DescontoCondicionado;
        [XmlIgnore]
        public bool DescontoCondicionadoSpecified;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcDadosTomador
    {
        public tcIdentificacaoTomador IdentificacaoTomador;
        public string RazaoSocial;
        public tcEndereco Endereco;
        public tcContato Contato;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcIdentificacaoTomador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcEndereco
    {
        public string Endereco;
        public string Numero;
        public string Complemento;
        public string Bairro;
        public int CodigoMunicipio;
        /// <summary>
        /// This address CodigoMunicipio is sent only when the flag is set, unlike the one in
        /// tcDadosServico, which is always sent.
        /// </summary>
        [XmlIgnore]
        public bool CodigoMunicipioSpecified;
        public string Uf;
        public string Cep;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcContato
    {
        public string Telefone;
        public string Email;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcDadosIntermediario
    {
    }
}

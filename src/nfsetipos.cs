/*
 * Classes that XmlSerializer fills from the integrator's input file; they carry no XmlType or
 * XmlRoot, so element names are the class and field names in no namespace. Each Beltaro root holds
 * Credenciais and one ABRASF request, and all but BeltaroConsultarNfseEnvio also hold Ambiente.
 * The request part has the shape of the serialized request classes, with differences that matter
 * when values are copied across: Pagina is a string, Faixa holds only its initial number,
 * tcCpfCnpj is a Cpf/Cnpj choice, and some fields and flags found there are absent here. A field
 * whose element is missing keeps its default, and elements with no matching field are skipped.
 */
using System;
using System.Xml.Serialization;

// Tipos de entrada do integrador (layout ABRASF, sem namespace), lidos com XmlSerializer.
namespace nfsetipos
{
    /// <summary>
    /// With no XmlRoot, the input's root element must be named BeltaroEnviarLoteRpsEnvio, as for
    /// every Beltaro class that Le in exemplo/Program.cs reads.
    /// </summary>
    public class BeltaroEnviarLoteRpsEnvio
    {
        public string Ambiente;
        public tcCredenciais Credenciais;
        public tcComplementoLote ComplementoLote;
        public EnviarLoteRpsEnvio EnviarLoteRpsEnvio;
    }

    public class BeltaroConsultarLoteRpsEnvio
    {
        public string Ambiente;
        public tcCredenciais Credenciais;
        public ConsultarLoteRpsEnvio ConsultarLoteRpsEnvio;
    }

    public class BeltaroConsultarNfseRpsEnvio
    {
        public string Ambiente;
        public tcCredenciais Credenciais;
        public ConsultarNfseRpsEnvio ConsultarNfseRpsEnvio;
    }

    /// <summary>
    /// No Ambiente field, so an Ambiente element in this input is read and dropped.
    /// </summary>
    public class BeltaroConsultarNfseEnvio
    {
        public tcCredenciais Credenciais;
        public ConsultarNfseFaixaEnvio ConsultarNfseFaixaEnvio;
    }

    public class BeltaroCancelarNfseEnvio
    {
        public string Ambiente;
        public tcCredenciais Credenciais;
        public CancelarNfseEnvio CancelarNfseEnvio;
    }

    public class tcCredenciais
    {
        public string Usuario;
        public string Senha;
    }

    public class tcComplementoLote
    {
        public tcDadosPrestador DadosPrestador;
    }

    public class tcDadosPrestador
    {
        public tcIdentificacaoPrestador IdentificacaoPrestador;
    }

    public class EnviarLoteRpsEnvio
    {
        public tcLoteRps LoteRps;
    }

    public class ConsultarLoteRpsEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public string Protocolo;
    }

    public class ConsultarNfseRpsEnvio
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public tcIdentificacaoPrestador Prestador;
    }

    public class ConsultarNfseFaixaEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public ConsultarNfseFaixaEnvioFaixa Faixa;
        /// <summary>
        /// A string rather than an int, so any text, even an empty one, is accepted on reading.
        /// </summary>
        public string Pagina;
    }

    public class ConsultarNfseFaixaEnvioFaixa
    {
        /// <summary>
        /// Only the initial number exists here; a NumeroNfseFinal element in the input is ignored.
        /// </summary>
        public string NumeroNfseInicial;
    }

    public class CancelarNfseEnvio
    {
        public tcPedidoCancelamento Pedido;
    }

    public class tcPedidoCancelamento
    {
        public tcInfPedidoCancelamento InfPedidoCancelamento;
    }

    public class tcInfPedidoCancelamento
    {
        [XmlAttribute]
        public string Id;
        public tcIdentificacaoNfse IdentificacaoNfse;
        /// <summary>
        /// No Specified flag: a missing element reads as 0, and text outside the sbyte range -128
        /// to 127, e.g. 200, makes Deserialize throw.
        /// </summary>
        public sbyte CodigoCancelamento;
    }

    public class tcIdentificacaoNfse
    {
        public string Numero;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        public int CodigoMunicipio;
    }

    /// <summary>
    /// Member names must match the Cnpj and Cpf element names, because the choice in tcCpfCnpj is
    /// resolved by name.
    /// </summary>
    public enum ItemChoiceType
    {
        Cnpj,
        Cpf,
    }

    public class tcCpfCnpj
    {
        /// <summary>
        /// Item takes the text of whichever of Cnpj or Cpf is present, and ItemElementName records
        /// which, e.g. &lt;CpfCnpj&gt;&lt;Cpf&gt;123&lt;/Cpf&gt;&lt;/CpfCnpj&gt; gives Item "123"
        /// and Cpf; with neither, Item stays null and ItemElementName stays Cnpj, the enum's first
        /// value.
        /// </summary>
        [XmlElement("Cnpj", typeof(string))]
        [XmlElement("Cpf", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        [XmlIgnore]
        public ItemChoiceType ItemElementName;
    }

    public class tcIdentificacaoPrestador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    public class tcIdentificacaoRps
    {
        public string Numero;
        public string Serie;
        public sbyte Tipo;
    }

    public class tcLoteRps
    {
        [XmlAttribute]
        public string Id;
        [XmlAttribute]
        public string versao;
        public string NumeroLote;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        public int QuantidadeRps;
        /// <summary>
        /// A missing ListaRps leaves the array null; QuantidadeRps is read separately and is not
        /// checked against the array.
        /// </summary>
        [XmlArrayItem("Rps")]
        public tcDeclaracaoPrestacaoServico[] ListaRps;
    }

    public class tcDeclaracaoPrestacaoServico
    {
        public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico;
    }

    /// <summary>
    /// There is no Id attribute and no Intermediario field, so both are dropped when present in the
    /// input.
    /// </summary>
    public class tcInfDeclaracaoPrestacaoServico
    {
        public tcInfRps Rps;
        /// <summary>
        /// A missing element leaves DateTime.MinValue.
        /// </summary>
        [XmlElement(DataType = "date")]
        public DateTime Competencia;
        public tcDadosServico Servico;
        public tcIdentificacaoPrestador Prestador;
        public tcDadosTomador Tomador;
        public sbyte RegimeEspecialTributacao;
        /// <summary>
        /// When reading, XmlSerializer sets a Specified flag to true only if its element is
        /// present, so a sent 0 and an absent value can be told apart; the same holds for every
        /// such flag in these classes.
        /// </summary>
        [XmlIgnore]
        public bool RegimeEspecialTributacaoSpecified;
        public sbyte OptanteSimplesNacional;
        public sbyte IncentivoFiscal;
    }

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

    public class tcDadosServico
    {
        public tcValoresDeclaracaoServico Valores;
        public sbyte IssRetido;
        /// <summary>
        /// No Specified flag here, unlike the matching request class, so an absent element and 0
        /// both read as 0.
        /// </summary>
        public sbyte ResponsavelRetencao;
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

    public class tcValoresDeclaracaoServico
    {
        public decimal ValorServicos;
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

    public class tcDadosTomador
    {
        public tcIdentificacaoTomador IdentificacaoTomador;
        public string RazaoSocial;
        public tcEndereco Endereco;
        public tcContato Contato;
    }

    public class tcIdentificacaoTomador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    public class tcEndereco
    {
        public string Endereco;
        public string Numero;
        public string Complemento;
        public string Bairro;
        public int CodigoMunicipio;
        [XmlIgnore]
        public bool CodigoMunicipioSpecified;
        public string Uf;
        /// <summary>
        /// The matching request class has no CodigoPais in its address, so this value has no field
        /// to go to there.
        /// </summary>
        public int CodigoPais;
        public string Cep;
    }

    public class tcContato
    {
        public string Telefone;
        public string Email;
    }
}

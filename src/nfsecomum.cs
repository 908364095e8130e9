using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace nfsecomum
{
    /// <summary>
    /// Operações que o integrador chama em cada plug-in de prefeitura.
    /// </summary>
    public interface IPluginSolucao
    {
        void Versao(ref string versao);
        void RetornaURLs(ref string producao, ref string homologacao);
        void BeltaroEnviarLoteRps(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroEnviarLoteRpsSincrono(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta);
        void BeltaroConsultarLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfseRps(nfsetipos.BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfse(nfsetipos.BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroCancelarNfse(nfsetipos.BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
    }

    /// <summary>
    /// Log do integrador: acrescenta uma linha com data e hora ao arquivo integrador.log da pasta de trabalho.
    /// </summary>
    public static class Log
    {
        private const string ARQUIVO = "integrador.log";
        private static readonly object trava = new object();

        public static void WriteLine(string texto)
        {
            lock (trava)
            {
                File.AppendAllText(ARQUIVO, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + texto + Environment.NewLine);
            }
        }
    }

    public static class AssinadorXml
    {
        /// <summary>
        /// Assina (XML-DSig, RSA-SHA1) cada elemento de nome tag, referenciado pelo seu atributo atributoId;
        /// a Signature vai para o pai do elemento, logo depois dele.
        /// </summary>
        public static void AssinaXML(X509Certificate2 certificado, string tag, string atributoId, string x, ref XmlDocument doc)
        {
            foreach (XmlElement elemento in doc.GetElementsByTagName(tag, "*").Cast<XmlElement>().ToList())
            {
                SignedXmlPorAtributo assinado = new SignedXmlPorAtributo(doc, atributoId);
                assinado.SigningKey = certificado.PrivateKey;
                assinado.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;

                Reference referencia = new Reference("#" + elemento.GetAttribute(atributoId));
                referencia.DigestMethod = SignedXml.XmlDsigSHA1Url;
                referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                referencia.AddTransform(new XmlDsigC14NTransform());
                assinado.AddReference(referencia);

                KeyInfo keyInfo = new KeyInfo();
                keyInfo.AddClause(new KeyInfoX509Data(certificado));
                assinado.KeyInfo = keyInfo;
                assinado.ComputeSignature();

                elemento.ParentNode.InsertAfter(doc.ImportNode(assinado.GetXml(), true), elemento);
            }
        }
    }

    /// <summary>
    /// SignedXml que acha o elemento referenciado pelo atributo dado (o primeiro cujo valor é o id),
    /// pois os ids do layout nem sempre são NCName nem únicos.
    /// </summary>
    public class SignedXmlPorAtributo : SignedXml
    {
        private readonly string atributoId;

        public SignedXmlPorAtributo(XmlDocument doc, string atributoId) : base(doc)
        {
            this.atributoId = atributoId;
        }

        public override XmlElement GetIdElement(XmlDocument documento, string id)
        {
            return documento.GetElementsByTagName("*").Cast<XmlElement>().FirstOrDefault(e => e.GetAttribute(atributoId) == id);
        }
    }

    public static class Rotinas
    {
        public static string OperacaoNaoImplementada(string operacao)
        {
            return "<ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Operação " + operacao +
                   " não implementada para esta prefeitura.</Mensagem><Correcao>Utilize outra operação.</Correcao></MensagemRetorno></ListaMensagemRetorno>";
        }
    }
}

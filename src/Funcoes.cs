/*
 * Reads per-provider settings from complementos.xml and turns a web service answer into the
 * integrator's text made of its CompNfse elements with namespaces removed.
 * BuscaComplementosConfigurador loads the file again on every call and gives "" whenever the file,
 * the provider or the key is missing. MontaCompNfse writes each CompNfse into one XML fragment
 * through the recursive EscreveSemNamespace, then separately takes the note number from the first
 * InfNfse.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;

namespace Funcoes
{
    public static class FunGenericas
    {
        /// <summary>
        /// A relative name, so the file is looked up in the process's current working directory.
        /// </summary>
        public const string ARQUIVO_COMPLEMENTOS = "complementos.xml";

        /// <summary>
        /// Complemento (configuração por prestador) lido de complementos.xml:
        /// &lt;complementos&gt;&lt;prestador cnpj="..."&gt;&lt;chave&gt;valor&lt;/chave&gt;&lt;/prestador&gt;&lt;/complementos&gt;.
        /// A chave não distingue maiúsculas; devolve "" quando não há arquivo, prestador ou chave.
        /// </summary>
        public static string BuscaComplementosConfigurador(string cnpj, string chave)
        {
            if (!File.Exists(ARQUIVO_COMPLEMENTOS))
            {
                return "";
            }
            XmlDocument doc = new XmlDocument();
            doc.Load(ARQUIVO_COMPLEMENTOS);
            // Providers are checked in document order, and the cnpj attribute must equal cnpj
            // exactly, with no trimming or reformatting; if an earlier prestador with that cnpj
            // lacks the key, a later one with the same cnpj is still searched.
            foreach (XmlElement prestador in doc.GetElementsByTagName("prestador"))
            {
                if (prestador.GetAttribute("cnpj") != cnpj)
                {
                    continue;
                }
                foreach (XmlNode no in prestador.ChildNodes)
                {
                    if (no.NodeType == XmlNodeType.Element && string.Equals(no.LocalName, chave, StringComparison.OrdinalIgnoreCase))
                    {
                        return no.InnerText;
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Gives the same text and discards the note number.
        /// </summary>
        public static string MontaCompNfse(string xml, string cnpj)
        {
            string niNota = "";
            return MontaCompNfse(xml, cnpj, ref niNota);
        }

        /// <summary>
        /// Texto padrão do integrador com cada CompNfse da resposta, sem namespaces nem prefixos;
        /// niNota recebe o Numero da primeira Nfse.
        /// </summary>
        public static string MontaCompNfse(string xml, string cnpj, ref string niNota)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            StringBuilder texto = new StringBuilder();
            XmlWriterSettings config = new XmlWriterSettings();
            config.OmitXmlDeclaration = true;
            // Fragment conformance lets several top-level CompNfse be written one after another,
            // e.g. two notes give <CompNfse>…</CompNfse><CompNfse>…</CompNfse>, with no XML
            // declaration in front.
            config.ConformanceLevel = ConformanceLevel.Fragment;
            using (XmlWriter escritor = XmlWriter.Create(texto, config))
            {
                // The "*" namespace matches CompNfse in any namespace or none, in document order.
                foreach (XmlElement comp in doc.GetElementsByTagName("CompNfse", "*"))
                {
                    EscreveSemNamespace(comp, escritor);
                }
            }
            XmlNodeList infNfse = doc.GetElementsByTagName("InfNfse", "*");
            // Only direct children of the first InfNfse are searched; with no InfNfse or no Numero
            // child, niNota keeps the value the caller passed in.
            if (infNfse.Count > 0)
            {
                foreach (XmlNode no in infNfse[0].ChildNodes)
                {
                    if (no.LocalName == "Numero")
                    {
                        niNota = no.InnerText;
                        break;
                    }
                }
            }
            return texto.ToString();
        }

        private static void EscreveSemNamespace(XmlNode no, XmlWriter escritor)
        {
            // Among non-element nodes only text and CDATA are kept, both written as escaped text;
            // comments and processing instructions are dropped.
            if (no.NodeType != XmlNodeType.Element)
            {
                if (no.NodeType == XmlNodeType.Text || no.NodeType == XmlNodeType.CDATA)
                {
                    escritor.WriteString(no.Value);
                }
                return;
            }
            escritor.WriteStartElement(no.LocalName);
            foreach (XmlAttribute atributo in no.Attributes)
            {
                // Default and prefixed namespace declarations are dropped, and every other
                // attribute is written under its local name only, so a prefixed attribute loses
                // its prefix.
                if (atributo.Prefix != "xmlns" && atributo.Name != "xmlns")
                {
                    escritor.WriteAttributeString(atributo.LocalName, atributo.Value);
                }
            }
            foreach (XmlNode filho in no.ChildNodes)
            {
                EscreveSemNamespace(filho, escritor);
            }
            escritor.WriteEndElement();
        }
    }
}

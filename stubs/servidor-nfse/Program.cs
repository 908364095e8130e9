// Stand-in do web service de NFS-e da prefeitura (ABRASF 2.01), que daqui não se alcança.
// Atende SOAP por HttpListener no prefixo dado, guarda tudo em memória e faz o trabalho de verdade:
// numera NFS-e, guarda RPS, lotes e cancelamentos, e responde o que o plug-in lê.
// Uso: mono servidor-nfse.exe <prefixo> <usuario> <senha>   (ex.: http://127.0.0.1:8085/)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Xml;

namespace servidor_nfse
{
    public class Nota
    {
        public string Cnpj;
        public string NumeroRps;
        public string SerieRps;
        public string TipoRps;
        public int Numero;
        public string CodigoVerificacao;
        public string DataEmissao;
        public string Declaracao;
        public string Cancelamento;

        public string CompNfse()
        {
            return "<CompNfse><Nfse versao=\"2.01\"><InfNfse Id=\"nfse" + Numero + "\"><Numero>" + Numero + "</Numero><CodigoVerificacao>" + CodigoVerificacao +
                   "</CodigoVerificacao><DataEmissao>" + DataEmissao + "</DataEmissao><DeclaracaoPrestacaoServico>" + Declaracao +
                   "</DeclaracaoPrestacaoServico></InfNfse></Nfse>" + Cancelamento + "</CompNfse>";
        }
    }

    public class Program
    {
        private const string NAMESPACE = "http://www.abrasf.org.br/nfse.xsd";
        private static string usuario;
        private static string senha;
        /// <summary>
        /// Everything lives in these in-memory collections, so a restart loses all notes and lots
        /// and note numbers start again from 1 through notas.Count + 1, whereas a prefeitura's
        /// service keeps the NFS-e it has issued.
        /// </summary>
        private static readonly List<Nota> notas = new List<Nota>();
        private static readonly Dictionary<string, List<Nota>> lotes = new Dictionary<string, List<Nota>>();
        private static readonly Random sorteio = new Random();

        public static void Main(string[] args)
        {
            usuario = args[1];
            senha = args[2];
            HttpListener servidor = new HttpListener();
            servidor.Prefixes.Add(args[0]);
            servidor.Start();
            Console.WriteLine("servidor-nfse atendendo em " + args[0]);
            while (true)
            {
                HttpListenerContext contexto = servidor.GetContext();
                string pedido = new StreamReader(contexto.Request.InputStream, Encoding.UTF8).ReadToEnd();
                string resposta;
                try
                {
                    resposta = Atende(pedido);
                }
                catch (Exception err)
                {
                    resposta = Falha("Server", "Pedido inválido", err.Message);
                }
                byte[] bytes = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"" +
                                                      " xmlns:ns2=\"http://www.w3.org/2003/05/soap-envelope\"><soap:Body>" + resposta + "</soap:Body></soap:Envelope>");
                contexto.Response.StatusCode = 200;
                contexto.Response.ContentType = "text/xml; charset=utf-8";
                contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
                contexto.Response.Close();
            }
        }

        public static string Atende(string pedido)
        {
            XmlDocument soap = new XmlDocument();
            soap.PreserveWhitespace = true;
            soap.LoadXml(pedido);
            XmlElement operacao = Filhos(Busca(soap, "Body")).First();
            if (Texto(operacao, "username") != usuario || Texto(operacao, "password") != senha)
            {
                return Falha("Sender", "Usuário ou senha inválidos", "Informe o usuário e a senha cadastrados na prefeitura.");
            }
            XmlDocument envio = new XmlDocument();
            envio.PreserveWhitespace = true;
            envio.LoadXml(Filhos(operacao).First().OuterXml);

            string tagResposta;
            switch (operacao.LocalName)
            {
                case "recepcionarLoteRpsSincrono": tagResposta = "EnviarLoteRpsSincronoResposta"; break;
                case "substituirNfse": tagResposta = "SubstituirNfseResposta"; break;
                case "consultarLoteRps": tagResposta = "ConsultarLoteRpsResposta"; break;
                case "consultarNfsePorRps": tagResposta = "ConsultarNfseRpsResposta"; break;
                case "consultarNfsePorFaixa": tagResposta = "ConsultarNfseFaixaResposta"; break;
                case "cancelarNfse": tagResposta = "CancelarNfseResposta"; break;
                default: return Falha("Sender", "Operação desconhecida", operacao.LocalName);
            }
            foreach (XmlElement assinatura in envio.GetElementsByTagName("Signature", "http://www.w3.org/2000/09/xmldsig#").Cast<XmlElement>().ToList())
            {
                nfsecomum.SignedXmlPorAtributo verificador = new nfsecomum.SignedXmlPorAtributo(envio, "Id");
                verificador.LoadXml(assinatura);
                if (!verificador.CheckSignature())
                {
                    return Mensagem(tagResposta, "ListaMensagemRetorno", "E2", "Assinatura digital inválida", "Assine o XML com o certificado do prestador.");
                }
            }
            string cnpj = Busca(envio, "CpfCnpj").InnerText.Trim();
            switch (operacao.LocalName)
            {
                case "recepcionarLoteRpsSincrono": return RecepcionarLote(envio, cnpj, tagResposta);
                case "substituirNfse": return Substituir(envio, cnpj, tagResposta);
                case "consultarLoteRps": return ConsultarLote(envio, cnpj, tagResposta);
                case "consultarNfsePorRps": return ConsultarPorRps(envio, cnpj, tagResposta);
                case "consultarNfsePorFaixa": return ConsultarPorFaixa(envio, cnpj, tagResposta);
                default: return Cancelar(envio, cnpj, tagResposta);
            }
        }

        private static string RecepcionarLote(XmlDocument envio, string cnpj, string tagResposta)
        {
            List<XmlElement> declaracoes = envio.GetElementsByTagName("InfDeclaracaoPrestacaoServico", "*").Cast<XmlElement>().ToList();
            foreach (XmlElement declaracao in declaracoes)
            {
                if (BuscaNota(cnpj, Busca(declaracao, "IdentificacaoRps")) != null)
                {
                    return Mensagem(tagResposta, "ListaMensagemRetornoLote", "E10", "RPS " + Texto(declaracao, "Numero") + " já informado.", "Informe um RPS ainda não convertido em NFS-e.");
                }
            }
            string protocolo = DateTime.Now.ToString("yyyyMMddHHmmss") + (lotes.Count + 1).ToString("D4");
            lotes[protocolo] = declaracoes.Select(declaracao => Emite(cnpj, declaracao)).ToList();
            return "<" + tagResposta + " xmlns=\"" + NAMESPACE + "\"><NumeroLote>" + Texto(envio, "NumeroLote") + "</NumeroLote><DataRecebimento>" + Agora() +
                   "</DataRecebimento><Protocolo>" + protocolo + "</Protocolo><ListaNfse>" + string.Concat(lotes[protocolo].Select(nota => nota.CompNfse())) +
                   "</ListaNfse></" + tagResposta + ">";
        }

        private static string Substituir(XmlDocument envio, string cnpj, string tagResposta)
        {
            XmlElement pedido = Busca(envio, "Pedido");
            Nota substituida = BuscaNotaEmVigor(cnpj, Texto(Busca(pedido, "IdentificacaoNfse"), "Numero"));
            if (substituida == null)
            {
                return Mensagem(tagResposta, "ListaMensagemRetorno", "E79", "NFS-e a substituir não encontrada ou já cancelada.", "Informe uma NFS-e em vigor do prestador.");
            }
            substituida.Cancelamento = Cancelamento(pedido);
            Nota substituidora = Emite(cnpj, Busca(Busca(envio, "Rps"), "InfDeclaracaoPrestacaoServico"));
            return "<" + tagResposta + " xmlns=\"" + NAMESPACE + "\"><RetSubstituicao><NfseSubstituida>" + substituida.CompNfse() +
                   "</NfseSubstituida><NfseSubstituidora>" + substituidora.CompNfse() + "</NfseSubstituidora></RetSubstituicao></" + tagResposta + ">";
        }

        private static string ConsultarLote(XmlDocument envio, string cnpj, string tagResposta)
        {
            List<Nota> lote;
            if (!lotes.TryGetValue(Texto(envio, "Protocolo"), out lote) || lote.Any(nota => nota.Cnpj != cnpj))
            {
                return Mensagem(tagResposta, "ListaMensagemRetorno", "E92", "Não existe NFS-e para o protocolo informado.", "Informe o protocolo recebido no envio do lote.");
            }
            return "<" + tagResposta + " xmlns=\"" + NAMESPACE + "\"><Situacao>4</Situacao><ListaNfse>" + string.Concat(lote.Select(nota => nota.CompNfse())) +
                   "</ListaNfse></" + tagResposta + ">";
        }

        private static string ConsultarPorRps(XmlDocument envio, string cnpj, string tagResposta)
        {
            Nota nota = BuscaNota(cnpj, Busca(envio, "IdentificacaoRps"));
            if (nota == null)
            {
                return Mensagem(tagResposta, "ListaMensagemRetorno", "E4", "RPS não convertido em NFS-e.", "Informe um RPS já enviado.");
            }
            return "<" + tagResposta + " xmlns=\"" + NAMESPACE + "\">" + nota.CompNfse() + "</" + tagResposta + ">";
        }

        private static string ConsultarPorFaixa(XmlDocument envio, string cnpj, string tagResposta)
        {
            long inicial = long.Parse(Texto(envio, "NumeroNfseInicial"));
            long final = long.Parse(Texto(envio, "NumeroNfseFinal"));
            List<Nota> achadas = notas.Where(nota => nota.Cnpj == cnpj && nota.Numero >= inicial && nota.Numero <= final).ToList();
            if (achadas.Count == 0)
            {
                return Mensagem(tagResposta, "ListaMensagemRetorno", "E12", "Nenhuma NFS-e na faixa informada.", "Informe números de NFS-e emitidas pelo prestador.");
            }
            return "<" + tagResposta + " xmlns=\"" + NAMESPACE + "\"><ListaNfse>" + string.Concat(achadas.Select(nota => nota.CompNfse())) + "</ListaNfse></" + tagResposta + ">";
        }

        private static string Cancelar(XmlDocument envio, string cnpj, string tagResposta)
        {
            XmlElement pedido = Busca(envio, "Pedido");
            Nota nota = BuscaNotaEmVigor(cnpj, Texto(Busca(pedido, "IdentificacaoNfse"), "Numero"));
            if (nota == null)
            {
                return Mensagem(tagResposta, "ListaMensagemRetorno", "E79", "NFS-e não encontrada ou já cancelada.", "Informe uma NFS-e em vigor do prestador.");
            }
            nota.Cancelamento = Cancelamento(pedido);
            return "<" + tagResposta + " xmlns=\"" + NAMESPACE + "\"><RetCancelamento>" + nota.Cancelamento + "</RetCancelamento></" + tagResposta + ">";
        }

        private static Nota Emite(string cnpj, XmlElement declaracao)
        {
            XmlElement identificacao = Busca(declaracao, "IdentificacaoRps");
            Nota nota = new Nota();
            nota.Cnpj = cnpj;
            nota.NumeroRps = Texto(identificacao, "Numero");
            nota.SerieRps = Texto(identificacao, "Serie");
            nota.TipoRps = Texto(identificacao, "Tipo");
            nota.Numero = notas.Count + 1;
            nota.CodigoVerificacao = sorteio.Next(0x10000000, int.MaxValue).ToString("X8");
            nota.DataEmissao = Agora();
            nota.Declaracao = declaracao.OuterXml;
            notas.Add(nota);
            return nota;
        }

        private static string Cancelamento(XmlElement pedido)
        {
            return "<NfseCancelamento versao=\"2.01\"><Confirmacao>" + pedido.OuterXml + "<DataHora>" + Agora() + "</DataHora></Confirmacao></NfseCancelamento>";
        }

        private static Nota BuscaNota(string cnpj, XmlElement identificacaoRps)
        {
            return notas.FirstOrDefault(nota => nota.Cnpj == cnpj && nota.NumeroRps == Texto(identificacaoRps, "Numero") &&
                                                nota.SerieRps == Texto(identificacaoRps, "Serie") && nota.TipoRps == Texto(identificacaoRps, "Tipo"));
        }

        private static Nota BuscaNotaEmVigor(string cnpj, string numero)
        {
            int valor;
            int.TryParse(numero, out valor);
            return notas.FirstOrDefault(nota => nota.Cnpj == cnpj && nota.Numero == valor && nota.Cancelamento == null);
        }

        private static string Mensagem(string tagResposta, string lista, string codigo, string mensagem, string correcao)
        {
            return "<" + tagResposta + " xmlns=\"" + NAMESPACE + "\"><" + lista + "><MensagemRetorno><Codigo>" + codigo + "</Codigo><Mensagem>" + SecurityElement.Escape(mensagem) +
                   "</Mensagem><Correcao>" + correcao + "</Correcao></MensagemRetorno></" + lista + "></" + tagResposta + ">";
        }

        private static string Falha(string codigo, string motivo, string detalhe)
        {
            return "<ns2:Fault><ns2:Code><ns2:Value>ns2:" + codigo + "</ns2:Value></ns2:Code><ns2:Reason><ns2:Text xml:lang=\"pt-BR\">" + motivo +
                   "</ns2:Text></ns2:Reason><ns2:Detail>" + SecurityElement.Escape(detalhe) + "</ns2:Detail></ns2:Fault>";
        }

        private static string Agora()
        {
            return DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
        }

        private static XmlElement Busca(XmlNode no, string nome)
        {
            return (XmlElement)no.SelectSingleNode(".//*[local-name()='" + nome + "']");
        }

        private static string Texto(XmlNode no, string nome)
        {
            XmlNode achado = Busca(no, nome);
            return achado == null ? "" : achado.InnerText;
        }

        private static IEnumerable<XmlElement> Filhos(XmlNode no)
        {
            return no.ChildNodes.OfType<XmlElement>();
        }
    }
}

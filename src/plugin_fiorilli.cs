/*
 * Adapts generic NFS-e requests from nfsetipos to the nfse_fiorilli types, sends them to a SOAP
 * web service and reshapes the replies into nfse.xsd-style responses. Each public operation
 * converts its request with a Converte method, serializes it with XmlSerializer, patches namespace
 * declarations by string replacement, signs it with AssinadorXml when a certificate is given, and
 * hands it to TransmiteHttps, which adds the credentials and SOAP envelope and cleans up prefixes
 * in the reply. Per-provider switches come from FunGenericas.BuscaComplementosConfigurador, keyed
 * by CPF/CNPJ and compared against "sim". Files under lotes/<cnpj> map an RPS to its NFS-e number:
 * the send and lot query paths write them and a substitution reads them, so a substitution depends
 * on an earlier send or query. BeltaroEnviarLoteRps may return a synthetic Numero.Serie.Tipo
 * protocol, which BeltaroConsultarLoteRps turns back into an RPS query.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Net;
using System.IO;
using System.Xml.Serialization;
using nfse_fiorilli;
using nfsecomum;
using Funcoes;



namespace plugins
{
    /// <summary>
    /// Implements IPluginSolucao. Each public Beltaro method takes a generic request, a URL and an
    /// optional client certificate, and hands back its normalized XML through the ref resposta
    /// parameter rather than a return value.
    /// </summary>
    public class plugin_fiorilli : IPluginSolucao
    {
        /// <summary>
        /// Value handed to the host by Versao.
        /// </summary>
        private const string VERSAONOVA = "22";
        /// <summary>
        /// Identifier appended to the log line that each operation writes when it starts.
        /// </summary>
        private const string VERSAO = "v22 22/01/2026";
        private const string NAMESPACE = "http://www.abrasf.org.br/nfse.xsd";
        /// <summary>
        /// Writes VERSAONOVA into the caller's variable.
        /// </summary>
        public void Versao(ref string versao)
        {
            versao = VERSAONOVA;
        }
        /// <summary>
        /// Production receives a fixed placeholder text, not a usable address. Homologation
        /// receives a fixed endpoint.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            producao = "<link especifico por prefeitura>";
            homologacao = "http://201.28.69.146:5663/IssWeb-ejb/IssWebWS/IssWebWS?wsdl";
        }
        private static bool ValidaCertificado(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            Log.WriteLine("Validando certificado: " + certificate.GetName());
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }
        /// <summary>
        /// Performs the lot send by delegating to the synchronous path, then reshapes that reply
        /// into an EnviarLoteRpsResposta. The result is either a rebuilt error list or a
        /// NumeroLote, DataRecebimento and Protocolo triple. The protocol may be synthetic, and
        /// BeltaroConsultarLoteRps recognises it by its dots.
        /// </summary>
        public void BeltaroEnviarLoteRps(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            // Looked up under the key consultarNfsePorRps and compared, without lowercasing, to
            // "sim" at the protocol step below.
            string usarLayoutAvareSp = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ComplementoLote.DadosPrestador.IdentificacaoPrestador.CpfCnpj.Item, "consultarNfsePorRps");
            Log.WriteLine("plugin_fiorilli BeltaroEnviarLoteRps " + VERSAO);
            // Tentativas and intervalo are both passed as 1. When TransmiteHttps finds the reply
            // element, resposta holds only that element.
            BeltaroEnviarLoteRpsSincrono(envio, url, certificado, 1, 1, ref resposta);
            // Renames the root so that the checks below and the caller see EnviarLoteRpsResposta.
            // The next line then matches the renamed root when it carries only the default
            // namespace, and adds the xsi and xsd declarations.
            resposta = resposta.Replace("EnviarLoteRpsSincronoResposta", "EnviarLoteRpsResposta");
            resposta = resposta.Replace("<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">", "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">");
            // Removes empty list elements in both self-closing spellings, with and without the
            // space.
            resposta = resposta.Replace("<ListaNfse />", "").Replace("<ListaNfse/>", "");
            resposta = resposta.Replace("<ListaMensagemRetornoLote />", "").Replace("<ListaMensagemRetornoLote/>", "");
            Log.WriteLine("resposta sincrona\n" + resposta);


            XmlDocument xd = new XmlDocument();
            // LoadXml throws on a reply that is not well-formed XML. Nothing in this method
            // catches it, so the exception reaches the caller.
            xd.LoadXml(resposta);

            // Error branch. Either list name selects it, as long as the list is written with an
            // open tag.
            if (resposta.Contains("<ListaMensagemRetorno>") || resposta.Contains("<ListaMensagemRetornoLote>"))
            {
                // The "*" argument matches MensagemRetorno in any namespace, including the default
                // one declared on the root.
                XmlNodeList nodes = xd.GetElementsByTagName("MensagemRetorno", "*");
                // When no MensagemRetorno exists, the reply is left exactly as received after the
                // replacements above.
                if (nodes != null && nodes.Count > 0)
                {
                    resposta = "";
                    string cCodigo = "";
                    string cMensagem = "";
                    string cCorrecao = "";
                    foreach (XmlNode node in nodes)
                    {
                        // Children are read by position, not by name: the first is taken as
                        // Codigo, the second as Mensagem and the third as Correcao. A missing or
                        // blank child gets the default from the checks below, so a message that
                        // has only a code and a text receives the default Correcao.
                        cCodigo = node.ChildNodes.Item(0) != null ? node.ChildNodes.Item(0).InnerText : "";
                        cMensagem = node.ChildNodes.Item(1) != null ? node.ChildNodes.Item(1).InnerText : "";
                        cCorrecao = node.ChildNodes.Item(2) != null ? node.ChildNodes.Item(2).InnerText : "";

                        if (cCodigo.Trim().Equals(""))
                            cCodigo = "E99";
                        if (cMensagem.Trim().Equals(""))
                            cMensagem = "Não foi retornada mensagem de retorno!";
                        if (cCorrecao.Trim().Equals(""))
                            cCorrecao = "Verficar erro encontrado!";

                        // Every rebuilt element carries all three children, unlike
                        // MontaMensagemRetorno, which leaves out an empty Correcao.
                        resposta = resposta + "<MensagemRetorno><Codigo>" + cCodigo
                        + "</Codigo><Mensagem>" + cMensagem + "</Mensagem><Correcao>" + cCorrecao + "</Correcao></MensagemRetorno>";
                    }

                    // The rebuilt reply uses ListaMensagemRetorno even when the service answered
                    // with ListaMensagemRetornoLote.
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                    "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                    "<ListaMensagemRetorno>" + resposta + "</ListaMensagemRetorno></EnviarLoteRpsResposta>";
                }
            }
            else
            {
                // The default protocol is synthetic, built from the first RPS as
                // Numero.Serie.Tipo. For example, number 123, series A and type 1 give 123.A.1.
                // BeltaroConsultarLoteRps splits this on the dots and queries by RPS instead of by
                // protocol.
                string cProtocoloEnvio = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero + "."
                                + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + "."
                                + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo;

                // Only a reply with an unprefixed <Protocolo> can replace the synthetic value, and
                // only when the configuration value read at the start is not "sim". The first
                // Protocolo element in document order is used.
                if (resposta.Contains("<Protocolo>"))
                {//Protocolo que vem na resposta deve ser utilizado independente do ambiente
                    if (!usarLayoutAvareSp.Equals("sim"))
                        cProtocoloEnvio = xd.GetElementsByTagName("Protocolo")[0].InnerText;
                }

                string cDataRecebimento = "";
                // Substitutions and normal sends take the reception date from different elements,
                // because the substitution reply is a renamed SubstituirNfseResposta.
                if (envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.RpsSubstituido != null)
                {
                    XmlNodeList nfse = xd.GetElementsByTagName("NfseSubstituidora", "*");
                    for (int r = 0; r > nfse.Count; r++)
                    {
                        if (nfse[r].InnerXml.Contains("<CompNfse"))
                        {
                            XmlDocument xmlNfseSubstitui = new XmlDocument();
                            xmlNfseSubstitui.LoadXml(nfse[0].OuterXml);
                            cDataRecebimento = xmlNfseSubstitui.GetElementsByTagName("DataRecebimento")[0].InnerText;
                        }
                    }
                    //Quando não existe nfse convertida de retorno, pegar a data de emissao da NF e enviar na tag DataRecebimento
                    if (cDataRecebimento == "")
                    {
                        // The XmlNodeList indexer returns null when the list is empty, so a reply
                        // without DataEmissao ends in a NullReferenceException here.
                        cDataRecebimento = xd.GetElementsByTagName("DataEmissao")[0].InnerText;
                    }
                }
                else
                {
                    // For a normal send the date is the first DataRecebimento in the reply. The
                    // same null behaviour applies when it is absent.
                    cDataRecebimento = xd.GetElementsByTagName("DataRecebimento")[0].InnerText;
                }

                // The success reply carries only the request's lot number, the reception date and
                // the protocol. Any NFS-e returned synchronously is left out here, although the
                // synchronous path has already written its number to the control file.
                resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><NumeroLote>" +
                            envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote + "</NumeroLote>" +
                            "<DataRecebimento>" + cDataRecebimento + "</DataRecebimento>" +
                            "<Protocolo>" + cProtocoloEnvio + "</Protocolo></EnviarLoteRpsResposta>";
            }
        }

        /// <summary>
        /// Converts the request and serializes it into an in-memory buffer. It then patches the
        /// text with ordered string replacements until it has the shape the service accepts, signs
        /// it and transmits it. When the first RPS replaces another, a SubstituirNfseEnvio is built
        /// and sent instead. Afterwards, a reply carrying a Numero is recorded in a control file,
        /// which ConverteSubstituirNfse later reads through BuscaNFporRPS.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
            Log.WriteLine("plugin_fiorilli BeltaroEnviarLoteRpsSincrono " + VERSAO);
            EnviarLoteRpsSincronoEnvio enviar = ConverteEnviarLoteRpsSincronoEnvio(envio);
            if (certificado != null)
            {
                Log.WriteLine("certificado versao: " + certificado.Version);
                Log.WriteLine("certificado expira: " + certificado.GetExpirationDateString());
            }

            // 512000 is only the starting capacity, since MemoryStream grows as needed. The buffer
            // is rewound, copied into a byte array of its exact length and decoded as UTF-8 for
            // text patching.
            Stream writer = new MemoryStream(512000);
            XmlSerializer xser = new XmlSerializer(typeof(nfse_fiorilli.EnviarLoteRpsSincronoEnvio));
            xser.Serialize(writer, enviar);
            writer.Seek(0, SeekOrigin.Begin);
            Byte[] bytes = new Byte[writer.Length];
            writer.Read(bytes, 0, (Int32)writer.Length);
            // Every occurrence of EnviarLoteRpsEnvio, including a root element of that name,
            // becomes the synchronous element name.
            string xml = System.Text.Encoding.UTF8.GetString(bytes).Replace("EnviarLoteRpsEnvio", "EnviarLoteRpsSincronoEnvio");
            // Each replacement below targets one exact serialized form, and they run in order. A
            // change to the generated classes or to their attribute order can make a pattern stop
            // matching without any error. This step gives every bare <Rps> the nfse.xsd default
            // namespace.
            xml = xml.Replace("<Rps>", "<Rps xmlns=\"http://www.abrasf.org.br/nfse.xsd\">");
            // Removes the Id attribute from an Rps start tag whose Id equals the first RPS number
            // as received. Bare <Rps> tags were already rewritten above, so only tags serialized
            // with that Id are affected.
            xml = xml.Replace("<Rps Id=\"" + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero + "\">", "<Rps>");
            xml = xml.Replace("<?xml version=\"1.0\"?>", "");
            // XmlSerializer may write the xsi and xsd declarations in either order, so both orders
            // are replaced by a single default namespace declaration.
            xml = xml.Replace("<EnviarLoteRpsSincronoEnvio xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">", "<EnviarLoteRpsSincronoEnvio xmlns=\"http://www.abrasf.org.br/nfse.xsd\">");
            xml = xml.Replace("<EnviarLoteRpsSincronoEnvio xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">", "<EnviarLoteRpsSincronoEnvio xmlns=\"http://www.abrasf.org.br/nfse.xsd\">");
            // Rewrites the lot start tag from versao 2.00 to 2.01 and drops its own namespace
            // declaration. The pattern expects "lote" plus the incoming LoteRps.Id.
            // ConverteEnviarLoteRpsSincronoEnvio sets exactly that outside homologation; in
            // homologation it builds the Id from the RPS number plus one instead.
            xml = xml.Replace("<LoteRps xmlns=\"http://www.abrasf.org.br/nfse.xsd\" Id=\"lote" + envio.EnviarLoteRpsEnvio.LoteRps.Id + "\" versao=\"2.00\">", "<LoteRps versao=\"2.01\" Id=\"lote" + envio.EnviarLoteRpsEnvio.LoteRps.Id + "\">");
            Log.WriteLine("ENVIO convertido\r\n" + xml);

            // XmlSerializer leaves out a null RpsSubstituido, so the name appears in the text only
            // when a replaced RPS was copied. That selects the substitution operation.
            if (xml.Contains("RpsSubstituido"))
            {
                Log.WriteLine("OPERAÇÃO SubstituirNfseEnvio");
                // ConverteSubstituirNfse needs the NFS-e number of the replaced RPS from its
                // control file. If the file is missing, the number is an empty string and the
                // request is still sent.
                SubstituirNfseEnvio substituir = ConverteSubstituirNfse(envio);
                Stream writer2 = new MemoryStream(512000);
                XmlSerializer xser2 = new XmlSerializer(typeof(nfse_fiorilli.SubstituirNfseEnvio));
                xser2.Serialize(writer2, substituir);
                writer2.Seek(0, SeekOrigin.Begin);
                Byte[] bytes2 = new Byte[writer2.Length];
                writer2.Read(bytes2, 0, (Int32)writer2.Length);
                // The substitution XML is built from scratch, and the text prepared above for the
                // normal send is discarded.
                xml = System.Text.Encoding.UTF8.GetString(bytes2);
                xml = xml.Replace("<?xml version=\"1.0\"?>", "");
                // Namespace declarations are removed piece by piece. The root, and the Rps that
                // follows </Pedido>, then receive the default namespace explicitly.
                xml = xml.Replace(" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"", "");
                xml = xml.Replace(" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"", "");
                xml = xml.Replace("<SubstituirNfseEnvio>", "<SubstituirNfseEnvio xmlns=\"http://www.abrasf.org.br/nfse.xsd\">");
                xml = xml.Replace("</Pedido><Rps>", "</Pedido><Rps xmlns=\"http://www.abrasf.org.br/nfse.xsd\">");

                // Strips the namespace declaration from whichever start tag comes right before
                // <Pedido>, so that element inherits the root default namespace.
                xml = xml.Replace(" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Pedido>", "><Pedido>");
                Log.WriteLine("ENVIO SUBSTITUIÇÃO convertido\r\n" + xml);

                XmlDocument xn = new XmlDocument();
                xn.LoadXml(xml);
                if (certificado != null)
                {
                    // Order matters here. The cancellation request and the RPS declaration are
                    // signed first, then the enclosing SubstituicaoNfse, so the outer signature
                    // also covers the inner signatures. AssinaXML finds each element by name and
                    // Id attribute; ConverteSubstituirNfse sets these Ids to Cancelamento_<cnpj>,
                    // rps<numero><serie> and Substituicao_<cnpj>.
                    AssinadorXml.AssinaXML(certificado, "InfPedidoCancelamento", "Id", null, ref xn);
                    AssinadorXml.AssinaXML(certificado, "InfDeclaracaoPrestacaoServico", "Id", null, ref xn);
                    AssinadorXml.AssinaXML(certificado, "SubstituicaoNfse", "Id", null, ref xn);
                }
                xml = xn.OuterXml;
                Log.WriteLine("ENVIO assinado\r\n" + xml);
                resposta = this.TransmiteHttps(xml, url, certificado, envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, envio.Credenciais.Usuario, envio.Credenciais.Senha, "ws:substituirNfse", "SubstituirNfseResposta");
                // Renamed so that both the substitution and the normal path give
                // BeltaroEnviarLoteRps the same reply element name.
                resposta = resposta.Replace("SubstituirNfseResposta", "EnviarLoteRpsSincronoResposta");
            }
            else
            {
                XmlDocument xn = new XmlDocument();
                // Lookups are keyed by the lot's CPF/CNPJ. The naoAssinarXMLEnvio key is
                // lowercased before the lookup, while the usarLayoutCamposJulioMt value is
                // lowercased after it.
                string cnpj = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
                string naoAssinarXMLEnvio = Funcoes.FunGenericas.BuscaComplementosConfigurador(cnpj, "naoAssinarXMLEnvio".ToLower().Trim());
                string usarLayoutCamposJulioMt = Funcoes.FunGenericas.BuscaComplementosConfigurador(cnpj, "usarLayoutCamposJulioMt").ToLower();
                // When these exact forms are present, adds the default namespace to a bare root
                // and to the Rps that directly follows <ListaRps>.
                if (usarLayoutCamposJulioMt.Equals("sim"))
                {
                    xml = xml.Replace("<?xml version=\"1.0\"?>", "<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                    xml = xml.Replace("<EnviarLoteRpsSincronoEnvio>", "<EnviarLoteRpsSincronoEnvio xmlns=\"http://www.abrasf.org.br/nfse.xsd\">");
                    xml = xml.Replace("<ListaRps><Rps>", "<ListaRps><Rps xmlns=\"http://www.abrasf.org.br/nfse.xsd\">");
                }
                xn.LoadXml(xml);
                // Signing is skipped when there is no certificate or when naoAssinarXMLEnvio is
                // "sim". Each RPS declaration is signed before the enclosing LoteRps, so the lot
                // signature covers them.
                if (certificado != null && !naoAssinarXMLEnvio.Equals("sim".ToLower()))
                {
                    AssinadorXml.AssinaXML(certificado, "InfDeclaracaoPrestacaoServico", "Id", null, ref xn);
                    AssinadorXml.AssinaXML(certificado, "LoteRps", "Id", null, ref xn);
                }
                // OuterXml of the parsed document is sent even when nothing was signed, so the
                // text is always re-emitted by the XML parser.
                xml = xn.OuterXml;
                Log.WriteLine("ENVIO assinado\r\n" + xml);
                resposta = this.TransmiteHttps(xml, url, certificado, envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, envio.Credenciais.Usuario, envio.Credenciais.Senha, "ws:recepcionarLoteRpsSincrono", "EnviarLoteRpsSincronoResposta");
            }
            //Gerando arquivo de controle para utilizar com o Cancelamento
            if (resposta.Contains("<Numero>"))
            {
                XmlDocument xd = new XmlDocument();
                xd.LoadXml(resposta);
                XmlNodeList nodes = xd.GetElementsByTagName("Numero", "*");

                // A relative path, so the lotes folder is resolved against the process working
                // directory.
                string caminho = Path.Combine("lotes", envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item);
                if (!Directory.Exists(caminho))
                {
                    Directory.CreateDirectory(caminho);
                }
                string arquivo;
                // The file name is <cnpj>.<numero>.<serie> of the first RPS, and long.Parse
                // removes leading zeros. For example, number 000123 and series A give
                // <cnpj>.123.A. BuscaNFporRPS rebuilds the name from the replaced RPS's number and
                // series, so both sides must spell them alike. A non-numeric number makes
                // long.Parse throw.
                arquivo = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." +
                          long.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero).ToString() + "." +
                          envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie;
                // StreamWriter overwrites an existing file, so sending the same RPS again keeps
                // only the latest number.
                StreamWriter streamWriter = new StreamWriter(Path.Combine(caminho, arquivo));
                streamWriter.WriteLine(nodes[0].InnerText);
                streamWriter.Close();
            }
        }
        /// <summary>
        /// Queries a lot and returns a ConsultarLoteRpsResposta with a Situacao. A protocol with a
        /// dot is treated as the synthetic Numero.Serie.Tipo value and answered through an RPS
        /// query; any other protocol goes to the lot query operation. Situacao 4 comes with an
        /// NFS-e list, 2 is used when E92 appears, 3 for other errors, and 1 when an exception is
        /// caught.
        /// </summary>
        public void BeltaroConsultarLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {

            String usarLayoutAvareSp = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, "usarLayoutAvareSp").ToLower();
            if (envio.ConsultarLoteRpsEnvio.Protocolo.Contains("."))
            {
                nfsetipos.BeltaroConsultarNfseRpsEnvio conv = new nfsetipos.BeltaroConsultarNfseRpsEnvio();
                conv.Ambiente = envio.Ambiente;
                conv.ConsultarNfseRpsEnvio = new nfsetipos.ConsultarNfseRpsEnvio();
                conv.ConsultarNfseRpsEnvio.IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
                // Split always yields at least two parts because the protocol contains a dot. For
                // example, 123.A.1 gives Numero 123, Serie A and Tipo 1, while 123.A defaults Tipo
                // to 1. A third part that is not a number within sbyte range makes sbyte.Parse
                // throw.
                string[] num_ser = envio.ConsultarLoteRpsEnvio.Protocolo.Split('.');
                conv.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero = num_ser[0];
                conv.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie = num_ser[1];
                if (num_ser.Length > 2)
                {
                    conv.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo = sbyte.Parse(num_ser[2]);
                }
                else
                {
                    conv.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo = 1;
                }
                conv.ConsultarNfseRpsEnvio.Prestador = new nfsetipos.tcIdentificacaoPrestador();
                conv.ConsultarNfseRpsEnvio.Prestador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                conv.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
                conv.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.ItemElementName = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName;
                conv.ConsultarNfseRpsEnvio.Prestador.InscricaoMunicipal = envio.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal;
                conv.Credenciais = new nfsetipos.tcCredenciais();
                conv.Credenciais.Usuario = envio.Credenciais.Usuario;
                conv.Credenciais.Senha = envio.Credenciais.Senha;
                // Reuses the whole RPS query path, including transmission and normalization, then
                // renames its root to the lot reply name.
                BeltaroConsultarNfseRps(conv, url, certificado, ref resposta);

                resposta = resposta.Replace("ConsultarNfseRpsResposta", "ConsultarLoteRpsResposta");
                // CodigoVerificacao is taken as the sign that an NFS-e came back. Situacao 4 and
                // ListaNfse are inserted around the exact <CompNfse> start and end tags.
                if (resposta.Contains("CodigoVerificacao"))
                {
                    resposta = resposta.Replace("<CompNfse>", "<Situacao>4</Situacao><ListaNfse><CompNfse>");
                    resposta = resposta.Replace("</CompNfse>", "</CompNfse></ListaNfse>");
                }
                else
                {
                    if (Situacao2(resposta))//Quando sistema retornar E92
                    {
                        // Situacao is inserted just before the message list. E92 anywhere in the
                        // text selects 2, otherwise 3 is used.
                        resposta = resposta.Replace("<ListaMensagemRetorno>", "<Situacao>2</Situacao><ListaMensagemRetorno>");
                    }
                    else
                    {
                        resposta = resposta.Replace("<ListaMensagemRetorno>", "<Situacao>3</Situacao><ListaMensagemRetorno>");
                    }
                }
            }
            else
            {
                // Path for a real protocol: convert, serialize, patch namespaces and send to the
                // lot query operation.
                ConsultarLoteRpsEnvio consultarLoteRpsEnvio = ConverteConsultarLoteRpsEnvio(envio);

                Stream writer = new MemoryStream(512000);
                XmlSerializer xser = new XmlSerializer(typeof(nfse_fiorilli.ConsultarLoteRpsEnvio));
                xser.Serialize(writer, consultarLoteRpsEnvio);
                writer.Seek(0, SeekOrigin.Begin);
                Byte[] bytes = new Byte[writer.Length];
                writer.Read(bytes, 0, (Int32)writer.Length);
                string xml = System.Text.Encoding.UTF8.GetString(bytes);
                Log.WriteLine("ENVIO convertido\r\n" + xml);
                // Both xsi/xsd orders become the default namespace. The per-element declarations
                // on Prestador and Protocolo are removed so those elements inherit it.
                xml = xml.Replace("<ConsultarLoteRpsEnvio xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">", "<ConsultarLoteRpsEnvio xmlns=\"http://www.abrasf.org.br/nfse.xsd\">");
                xml = xml.Replace("<ConsultarLoteRpsEnvio xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">", "<ConsultarLoteRpsEnvio xmlns=\"http://www.abrasf.org.br/nfse.xsd\">");
                xml = xml.Replace("<Prestador xmlns=\"http://www.abrasf.org.br/nfse.xsd\">", "<Prestador>");
                xml = xml.Replace("<Protocolo xmlns=\"http://www.abrasf.org.br/nfse.xsd\">", "<Protocolo>");
                xml = xml.Replace("<?xml version=\"1.0\"?>", "");
                Log.WriteLine("ENVIO alterado\r\n" + xml);
                resposta = this.TransmiteHttps(xml, url, certificado, envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, envio.Credenciais.Usuario, envio.Credenciais.Senha, "ws:consultarLoteRps", "ConsultarLoteRpsResposta");

                // Drops empty lists and empty elements, and renames ListaMensagemRetornoLote so
                // that the single ListaMensagemRetorno check below covers both spellings.
                resposta = resposta.Replace("<ListaMensagemRetorno/>", "");
                resposta = resposta.Replace("<ListaMensagemRetorno />", "");
                resposta = resposta.Replace("ListaMensagemRetornoLote", "ListaMensagemRetorno");
                resposta = resposta.Replace("<EnderecoPrestadorServico />", "");
                resposta = resposta.Replace("<Prestador />", "");
                // Everything from parsing onward is guarded. Any exception, including malformed
                // XML, becomes a Situacao 1 reply with code E99 and the full exception text.
                try
                {
                    string niNota = "";
                    XmlDocument documento = new XmlDocument();
                    documento.LoadXml(resposta);
                    // situacao starts at 3. MontaMensagemRetorno overwrites it with the service's
                    // own Situacao when one is present, or with 2 for E92.
                    if (resposta.Contains("ListaMensagemRetorno"))
                    {

                        string situacao = "3";
                        string msgRetorno;
                        msgRetorno = MontaMensagemRetorno(resposta, ref situacao);

                        resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>" + situacao + "</Situacao><ListaMensagemRetorno>"
                                                + msgRetorno + "</ListaMensagemRetorno></ConsultarLoteRpsResposta>";
                    }
                    else
                    {
                        // On success the NFS-e is wrapped in ListaNfse with Situacao 4. It is
                        // built either by the local MontaCompNfse or by
                        // FunGenericas.MontaCompNfse, which can also report the NFS-e number
                        // through niNota.
                        if (usarLayoutAvareSp.Equals("sim"))
                        {
                            resposta = "<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                                                           "<Situacao>4</Situacao><ListaNfse>" + MontaCompNfse(resposta) + "</ListaNfse></ConsultarLoteRpsResposta>";
                        }
                        else
                        {
                            resposta = "<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                                                            "<Situacao>4</Situacao><ListaNfse>" + Funcoes.FunGenericas.MontaCompNfse(documento.InnerXml, envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item,ref niNota) + "</ListaNfse></ConsultarLoteRpsResposta>";
                            // An empty Serie element is filled with the literal xx.
                            resposta = resposta.Replace("<Serie></Serie>", "<Serie>xx</Serie>");
                        }

                    }

                    // Only the shared builder sets niNota, so the control file is written only on
                    // that branch. The file is named from the first IdentificacaoRps children by
                    // position, number then series. They are used as returned by the service,
                    // without the leading-zero removal of the send path.
                    if (niNota != "")
                    {
                        string caminho = Path.Combine("lotes", envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item);
                        if (!Directory.Exists(caminho))
                        {
                            Directory.CreateDirectory(caminho);
                        }

                        XmlNodeList nfse = documento.GetElementsByTagName("IdentificacaoRps", "*");
                        if (nfse.Count > 0)
                        {
                            string arquivo;

                            arquivo = Path.Combine(caminho, envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item + "." +
                                    nfse[0].ChildNodes[0].InnerText + "." + nfse[0].ChildNodes[1].InnerText);
                            // The reported number overwrites the file, so a later substitution
                            // finds the latest value.
                            StreamWriter streamWriter = new StreamWriter(arquivo);
                            streamWriter.WriteLine(niNota);
                            streamWriter.Close();
                        }
                    }



                }
                catch (Exception err)
                {
                    Log.WriteLine("ERRO: " + err.ToString());
                    resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>1</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo>" +
                               "<Mensagem>" + err.ToString() + "</Mensagem>" +
                               "<Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";
                }
            }
        }
        /// <summary>
        /// Queries one NFS-e by RPS number, series and type, and returns a ConsultarNfseRpsResposta
        /// holding either a rebuilt CompNfse or a message list. BeltaroConsultarLoteRps also calls
        /// it for synthetic protocols.
        /// </summary>
        public void BeltaroConsultarNfseRps(nfsetipos.BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            String usarLayoutAvareSp = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item, "usarLayoutAvareSp").ToLower();

            Log.WriteLine("plugin_fiorilli BeltaroConsultarNfseRps " + VERSAO);

            ConsultarNfseRpsEnvio consultarNfseRpsEnvio = ConverteConsultarNfseRpsEnvio(envio);

            Stream writer = new MemoryStream(512000);
            XmlSerializer xser = new XmlSerializer(typeof(nfse_fiorilli.ConsultarNfseRpsEnvio));
            xser.Serialize(writer, consultarNfseRpsEnvio);
            writer.Seek(0, SeekOrigin.Begin);
            Byte[] bytes = new Byte[writer.Length];
            writer.Read(bytes, 0, (Int32)writer.Length);
            string xml = System.Text.Encoding.UTF8.GetString(bytes);
            Log.WriteLine("ENVIO convertido\r\n" + xml);
            xml = xml.Replace("<ConsultarNfseRpsEnvio xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">", "<ConsultarNfseRpsEnvio xmlns=\"http://www.abrasf.org.br/nfse.xsd\">");
            xml = xml.Replace("<ConsultarNfseRpsEnvio xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">", "<ConsultarNfseRpsEnvio xmlns=\"http://www.abrasf.org.br/nfse.xsd\">");
            // Per-element namespace declarations are removed so IdentificacaoRps and Prestador
            // inherit the root default.
            xml = xml.Replace("<IdentificacaoRps xmlns=\"http://www.abrasf.org.br/nfse.xsd\">", "<IdentificacaoRps>");
            xml = xml.Replace("<Prestador xmlns=\"http://www.abrasf.org.br/nfse.xsd\">", "<Prestador>");
            xml = xml.Replace("<?xml version=\"1.0\"?>", "");
            Log.WriteLine("ENVIO alterado\r\n" + xml);
            // The operation text carries its own namespace declaration so the opening element is
            // valid. TransmiteHttps rewrites the matching closing tag, and formataOperacao strips
            // the declaration for the SOAPAction header.
            resposta = this.TransmiteHttps(xml, url, certificado, envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item, envio.Credenciais.Usuario, envio.Credenciais.Senha, "ns4:consultarNfsePorRps xmlns:ns4=\"http://ws.issweb.fiorilli.com.br/\"", "ConsultarNfseRpsResposta");

            // A CompNfse element anywhere in the reply, even one with attributes, means success.
            if (resposta.Contains("<CompNfse"))
            {
                if (usarLayoutAvareSp.Equals("sim"))
                {
                    // Both success branches add an XML declaration; the message branch below does
                    // not.
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                               "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" + MontaCompNfse(resposta) + "</ConsultarNfseRpsResposta>";
                }
                else
                {
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                               "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" + Funcoes.FunGenericas.MontaCompNfse(resposta, envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item) + "</ConsultarNfseRpsResposta>";

                }
            }
            else
            {
                // No Situacao is written here, because the one-argument MontaMensagemRetorno
                // discards it.
                resposta = "<ConsultarNfseRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" +
                            MontaMensagemRetorno(resposta) + "</ListaMensagemRetorno></ConsultarNfseRpsResposta>";
            }
        }
        /// <summary>
        /// Queries a single NFS-e through the range operation, using a range of one note. It
        /// returns ConsultarNfseFaixaResposta with either a ListaNfse or a message list.
        /// </summary>
        public void BeltaroConsultarNfse(nfsetipos.BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_fiorilli BeltaroConsultarNfse " + VERSAO);

            // Only the first number of the incoming range is used, and only after
            // ConverteConsultarNfseEnvio trims it.
            ConsultarNfseFaixaEnvio conv = ConverteConsultarNfseEnvio(envio);

            Stream writer = new MemoryStream(512000);
            XmlSerializer xser = new XmlSerializer(typeof(nfse_fiorilli.ConsultarNfseFaixaEnvio));
            xser.Serialize(writer, conv);
            writer.Seek(0, SeekOrigin.Begin);
            Byte[] bytes = new Byte[writer.Length];
            writer.Read(bytes, 0, (Int32)writer.Length);
            string xml = System.Text.Encoding.UTF8.GetString(bytes);
            Log.WriteLine("ENVIO convertido\r\n" + xml);
            xml = xml.Replace("<?xml version=\"1.0\"?>", "");
            xml = xml.Replace("<ConsultarNfseFaixaEnvio xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">", "<ConsultarNfseFaixaEnvio xmlns=\"http://www.abrasf.org.br/nfse.xsd\">");
            xml = xml.Replace("<ConsultarNfseFaixaEnvio xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">", "<ConsultarNfseFaixaEnvio xmlns=\"http://www.abrasf.org.br/nfse.xsd\">");
            Log.WriteLine("ENVIO alterado\r\n" + xml);
            resposta = this.TransmiteHttps(xml, url, certificado, envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item, envio.Credenciais.Usuario, envio.Credenciais.Senha,
                "ws:consultarNfsePorFaixa", "ConsultarNfseFaixaResposta");

            try
            {
                XmlDocument xn = new XmlDocument();
                XmlNodeList xNode = null;
                xn.LoadXml(resposta);
                // A Numero element anywhere, in any namespace, counts as success, since a reply
                // carrying only messages has none.
                xNode = xn.GetElementsByTagName("Numero", "*");
                if (xNode != null && xNode.Count > 0)
                {
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaNfse>" +
                                Funcoes.FunGenericas.MontaCompNfse(resposta, envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item) + "</ListaNfse></ConsultarNfseFaixaResposta>";
                }
                else
                {
                    resposta = "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" +
                                MontaMensagemRetorno(resposta) + "</ListaMensagemRetorno></ConsultarNfseFaixaResposta>";
                }

            }
            catch (Exception err)
            {
                // Unlike the lot query, only the exception message goes into Mensagem, without the
                // stack trace.
                resposta = "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo>" +
                              "<Mensagem>" + err.Message + "</Mensagem>" +
                              "<Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseFaixaResposta>";
            }

        }
        /// <summary>
        /// Cancels one NFS-e. It converts the request, serializes it, patches the root namespace,
        /// optionally signs the cancellation request and sends it. On success, the version
        /// attribute of NfseCancelamento is forced to 2.00.
        /// </summary>
        public void BeltaroCancelarNfse(nfsetipos.BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_fiorilli BeltaroCancelarNfse " + VERSAO);
            CancelarNfseEnvio conv = ConverteCancelarNfseEnvio(envio);

            Stream writer = new MemoryStream(512000);
            XmlSerializer xser = new XmlSerializer(typeof(nfse_fiorilli.CancelarNfseEnvio));
            xser.Serialize(writer, conv);
            writer.Seek(0, SeekOrigin.Begin);
            Byte[] bytes = new Byte[writer.Length];
            writer.Read(bytes, 0, (Int32)writer.Length);
            string xml = System.Text.Encoding.UTF8.GetString(bytes);
            Log.WriteLine("ENVIO convertido\r\n" + xml);
            xml = xml.Replace("<?xml version=\"1.0\"?>", "");
            xml = xml.Replace("<CancelarNfseEnvio xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">", "<CancelarNfseEnvio xmlns=\"http://www.abrasf.org.br/nfse.xsd\">");
            xml = xml.Replace("<CancelarNfseEnvio xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">", "<CancelarNfseEnvio xmlns=\"http://www.abrasf.org.br/nfse.xsd\">");
            Log.WriteLine("ENVIO alterado\r\n" + xml);
            XmlDocument xn = new XmlDocument();
            //Verificação do complemento 'naoAssinarXMLCancelamento' para assinar ou não o xml.
            string cnpj = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            // The switch is looked up under the CNPJ of the note being cancelled, and the key is
            // lowercased first.
            string naoAssinarXMLCancelamento = Funcoes.FunGenericas.BuscaComplementosConfigurador(cnpj, "naoAssinarXMLCancelamento".ToLower().Trim());
            xn.LoadXml(xml);
            // xml is replaced with the document's OuterXml only when it was signed. Unsigned
            // requests go out as the patched serializer text.
            if (certificado != null && !naoAssinarXMLCancelamento.Equals("sim".ToLower()))
            {
                AssinadorXml.AssinaXML(certificado, "InfPedidoCancelamento", "Id", null, ref xn);
                xml = xn.OuterXml;
            }
            Log.WriteLine("ENVIO assinado\r\n" + xml);
            resposta = this.TransmiteHttps(xml, url, certificado, envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item, envio.Credenciais.Usuario, envio.Credenciais.Senha, "ws:cancelarNfse",
                   "CancelarNfseResposta");

            // Empty Signature elements are removed before parsing, so they do not remain in the
            // returned XML.
            if (resposta.Contains("NfseCancelamento"))
            {
                resposta = resposta.Replace("<Signature />", "").Replace("<Signature/>", "");
                XmlDocument xresp = new XmlDocument();
                xresp.LoadXml(resposta);
                XmlNodeList lversao = xresp.GetElementsByTagName("NfseCancelamento");
                if (lversao.Count > 0)
                {
                    // The first attribute by position is taken as the version. Any other value,
                    // such as 2.01, is replaced with 2.00 wherever that versao="..." text appears
                    // in the reply, not only on NfseCancelamento.
                    string vNfse = lversao[0].Attributes[0].InnerText;
                    if (vNfse != "2.00")
                    {
                        resposta = resposta.Replace("versao=\"" + vNfse + "\"", "versao=\"2.00\"");
                    }
                }

            }
        }

        #region privadas
        private string ConsultarSituacaoLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado)
        {
            return Rotinas.OperacaoNaoImplementada("ConsultarSituacaoLoteRps");
        }
        /// <summary>
        /// Maps the generic lot query to the service type. ItemElementName decides whether the
        /// document goes into Cnpj or Cpf.
        /// </summary>
        public ConsultarLoteRpsEnvio ConverteConsultarLoteRpsEnvio(nfsetipos.BeltaroConsultarLoteRpsEnvio orig)
        {
            ConsultarLoteRpsEnvio conv = new ConsultarLoteRpsEnvio();
            conv.Prestador = new tcIdentificacaoPrestador();
            conv.Prestador.CpfCnpj = new tcCpfCnpj();
            if (orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj)
            {
                conv.Prestador.CpfCnpj.Cnpj = orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
            }
            else
            {
                conv.Prestador.CpfCnpj.Cpf = orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
            }
            conv.Prestador.InscricaoMunicipal = orig.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal;
            conv.Protocolo = orig.ConsultarLoteRpsEnvio.Protocolo;
            return conv;
        }
        /// <summary>
        /// Here the provider document is always placed in the Cnpj field, whatever ItemElementName
        /// says.
        /// </summary>
        public ConsultarNfseRpsEnvio ConverteConsultarNfseRpsEnvio(nfsetipos.BeltaroConsultarNfseRpsEnvio orig)
        {
            ConsultarNfseRpsEnvio conv = new ConsultarNfseRpsEnvio();
            conv.Prestador = new tcIdentificacaoPrestador();
            conv.Prestador.CpfCnpj = new tcCpfCnpj();
            conv.Prestador.CpfCnpj.Cnpj = orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item;
            conv.Prestador.InscricaoMunicipal = orig.ConsultarNfseRpsEnvio.Prestador.InscricaoMunicipal;
            conv.IdentificacaoRps = new tcIdentificacaoRps();
            conv.IdentificacaoRps.Numero = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero;
            conv.IdentificacaoRps.Serie = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie;
            conv.IdentificacaoRps.Tipo = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo;
            return conv;
        }
        public ConsultarNfseFaixaEnvio ConverteConsultarNfseEnvio(nfsetipos.BeltaroConsultarNfseEnvio orig)
        {
            ConsultarNfseFaixaEnvio conv = new ConsultarNfseFaixaEnvio();

            conv.Prestador = new tcIdentificacaoPrestador();
            conv.Prestador.CpfCnpj = new tcCpfCnpj();
            conv.Prestador.CpfCnpj.Cnpj = orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item;
            conv.Prestador.InscricaoMunicipal = orig.ConsultarNfseFaixaEnvio.Prestador.InscricaoMunicipal;
            conv.Faixa = new ConsultarNfseFaixaEnvioFaixa();
            // Drops the first five characters and uses the rest as both ends of the range, so
            // exactly one note is queried. For example, 12345000042 becomes 000042 for both ends.
            // A number shorter than five characters makes Substring throw, and a non-numeric
            // Pagina makes int.Parse throw.
            conv.Faixa.NumeroNfseInicial = orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial.Substring(5);
            conv.Faixa.NumeroNfseFinal = conv.Faixa.NumeroNfseInicial;
            conv.Pagina = int.Parse(orig.ConsultarNfseFaixaEnvio.Pagina);

            return conv;
        }
        /// <summary>
        /// CodigoCancelamentoSpecified is forced to true, so XmlSerializer always writes the
        /// cancellation code.
        /// </summary>
        public CancelarNfseEnvio ConverteCancelarNfseEnvio(nfsetipos.BeltaroCancelarNfseEnvio orig)
        {
            CancelarNfseEnvio conv = new CancelarNfseEnvio();
            conv.Pedido = new tcPedidoCancelamento();
            conv.Pedido.InfPedidoCancelamento = new tcInfPedidoCancelamento();
            conv.Pedido.InfPedidoCancelamento.Id = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.Id;
            conv.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new tcIdentificacaoNfse();
            conv.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new tcCpfCnpj();
            conv.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Cnpj = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            conv.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
            // Drops the first five characters and parses the rest as int, which removes leading
            // zeros. For example, 12345000042 becomes 42.
            conv.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = int.Parse(orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero.Substring(5)).ToString();
            conv.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
            conv.Pedido.InfPedidoCancelamento.CodigoCancelamento = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento;
            conv.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;

            if (orig.Ambiente == "h")
            {
                conv.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
            }

            return conv;
        }
        /// <summary>
        /// Builds the service's synchronous lot from the generic one, copying each RPS and applying
        /// per-CNPJ overrides. These cover special regime, tax incentive, rate decimals, Simples
        /// Nacional rate, ISS removal and service item format. In homologation (Ambiente "h") the
        /// lot is numbered from the first RPS number plus one; otherwise the request's Id and
        /// NumeroLote are kept.
        /// </summary>
        public EnviarLoteRpsSincronoEnvio ConverteEnviarLoteRpsSincronoEnvio(nfsetipos.BeltaroEnviarLoteRpsEnvio orig)
        {
            string sRegimeEspecialTributacao = Funcoes.FunGenericas.BuscaComplementosConfigurador(orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "regimeEspecialTributacao");
            EnviarLoteRpsSincronoEnvio conv = new EnviarLoteRpsSincronoEnvio();
            conv.LoteRps = new tcLoteRps();
            string num;
            // Homologation example: first RPS number 41 gives Id lote42 and NumeroLote 42. A
            // non-numeric RPS number makes int.Parse throw.
            if (orig.Ambiente == "h")
            {
                num = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero;
                num = (int.Parse(num) + 1).ToString();
            }
            else
            {
                num = orig.EnviarLoteRpsEnvio.LoteRps.Id;
            }
            conv.LoteRps.Id = "lote" + num;
            conv.LoteRps.versao = orig.EnviarLoteRpsEnvio.LoteRps.versao;
            if (orig.Ambiente == "h")
            {
                num = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero;
                num = (int.Parse(num) + 1).ToString();
            }
            else
            {
                num = orig.EnviarLoteRpsEnvio.LoteRps.NumeroLote;

            }
            conv.LoteRps.NumeroLote = num;
            conv.LoteRps.CpfCnpj = new tcCpfCnpj();
            if (orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj)
            {
                conv.LoteRps.CpfCnpj.Cnpj = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            }
            else
            {
                conv.LoteRps.CpfCnpj.Cpf = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            }
            conv.LoteRps.InscricaoMunicipal = orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;
            conv.LoteRps.QuantidadeRps = orig.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps;
            // The array is sized from QuantidadeRps, not from the length of the incoming ListaRps,
            // so the two must agree.
            conv.LoteRps.ListaRps = new tcDeclaracaoPrestacaoServico[conv.LoteRps.QuantidadeRps];

            for (int n = 0; n < conv.LoteRps.QuantidadeRps; n++)
            {
                conv.LoteRps.ListaRps[n] = new tcDeclaracaoPrestacaoServico();
                conv.LoteRps.ListaRps[n].InfDeclaracaoPrestacaoServico = new tcInfDeclaracaoPrestacaoServico();
                tcInfDeclaracaoPrestacaoServico dest = conv.LoteRps.ListaRps[n].InfDeclaracaoPrestacaoServico;
                nfsetipos.tcInfDeclaracaoPrestacaoServico orig2 = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[n].InfDeclaracaoPrestacaoServico;
                dest.Rps = new tcInfRps();
                tcInfRps dest2 = dest.Rps;
                nfsetipos.tcInfRps orig3 = orig2.Rps;
                dest.Competencia = orig2.Competencia;
                dest.Servico = new tcDadosServico();
                tcDadosServico dest3 = dest.Servico;
                nfsetipos.tcDadosServico orig4 = orig2.Servico;

                // The same RPS Id is put on both the declaration and the Rps element. AssinaXML
                // locates InfDeclaracaoPrestacaoServico through this Id when signing.
                dest.Id = orig3.Id;
                dest2.Id = orig3.Id;
                dest2.IdentificacaoRps = new tcIdentificacaoRps();
                // Leading zeros are removed, so 000123 becomes 123. A non-numeric number makes
                // int.Parse throw.
                dest2.IdentificacaoRps.Numero = int.Parse(orig3.IdentificacaoRps.Numero).ToString();
                dest2.IdentificacaoRps.Serie = orig3.IdentificacaoRps.Serie;
                dest2.IdentificacaoRps.Tipo = orig3.IdentificacaoRps.Tipo;
                dest2.DataEmissao = orig3.DataEmissao;
                dest2.Status = orig3.Status;
                if (orig3.RpsSubstituido != null)
                {
                    dest2.RpsSubstituido = new tcIdentificacaoRps();
                    dest2.RpsSubstituido.Numero = orig3.RpsSubstituido.Numero;
                    dest2.RpsSubstituido.Serie = orig3.RpsSubstituido.Serie;
                    dest2.RpsSubstituido.Tipo = orig3.RpsSubstituido.Tipo;
                }
                else
                {
                    dest2.RpsSubstituido = null;
                }
                // A configured regimeEspecialTributacao overrides the request and forces the
                // element to be written. Convert.ToSByte throws on a non-numeric value.
                if (!string.IsNullOrEmpty(sRegimeEspecialTributacao))
                {
                    dest.RegimeEspecialTributacaoSpecified = true;
                    dest.RegimeEspecialTributacao = Convert.ToSByte(sRegimeEspecialTributacao);
                }
                else
                {
                    dest.RegimeEspecialTributacaoSpecified = orig2.RegimeEspecialTributacaoSpecified;
                    dest.RegimeEspecialTributacao = orig2.RegimeEspecialTributacao;
                }
                dest.OptanteSimplesNacional = orig2.OptanteSimplesNacional;
                dest.IncentivoFiscal = orig2.IncentivoFiscal;
                // IncentivoFiscal is looked up again for every RPS. When it is set, it overrides
                // the request value, and sbyte.Parse throws on anything that is not a small
                // integer.
                string IncentivoFiscal = Funcoes.FunGenericas.BuscaComplementosConfigurador(orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "IncentivoFiscal".Trim().ToLower());
                if (!string.IsNullOrEmpty(IncentivoFiscal))
                {
                    dest.IncentivoFiscal = sbyte.Parse(IncentivoFiscal);
                }

                dest3.Valores = new tcValoresDeclaracaoServico();
                tcValoresDeclaracaoServico dest4 = dest3.Valores;
                nfsetipos.tcValoresDeclaracaoServico orig5 = orig4.Valores;
                dest4.ValorServicos = orig5.ValorServicos;
                dest4.ValorDeducoes = orig5.ValorDeducoes;
                dest4.ValorDeducoesSpecified = orig5.ValorDeducoesSpecified;
                dest4.ValorPis = orig5.ValorPis;
                dest4.ValorPisSpecified = orig5.ValorPisSpecified;
                dest4.ValorCofins = orig5.ValorCofins;
                dest4.ValorCofinsSpecified = orig5.ValorCofinsSpecified;
                dest4.ValorInss = orig5.ValorInss;
                dest4.ValorInssSpecified = orig5.ValorInssSpecified;
                dest4.ValorIr = orig5.ValorIr;
                dest4.ValorIrSpecified = orig5.ValorIrSpecified;
                dest4.ValorCsll = orig5.ValorCsll;
                dest4.ValorCsllSpecified = orig5.ValorCsllSpecified;
                dest4.OutrasRetencoes = orig5.OutrasRetencoes;
                dest4.OutrasRetencoesSpecified = orig5.OutrasRetencoesSpecified;
                // Formats with two fixed decimals and parses back, which rounds ValorIss to two
                // places. For example, 12.3456 becomes 12.35.
                dest4.ValorIss = decimal.Parse(orig5.ValorIss.ToString("########0.00"));
                dest4.ValorIssSpecified = orig5.ValorIssSpecified;
                try
                {
                    // AliquotaDecimais gives the number of decimals for the N format, so 4 turns
                    // 2.5 into 2.5000. A value that makes formatting or parsing fail lands in the
                    // catch, which logs it and falls back to two decimals.
                    string DecimaisAliquota = Funcoes.FunGenericas.BuscaComplementosConfigurador(orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "AliquotaDecimais");
                    if (DecimaisAliquota != "")
                    {
                        dest4.Aliquota = decimal.Parse(orig5.Aliquota.ToString("N" + DecimaisAliquota));
                    }
                    else
                    {
                        dest4.Aliquota = decimal.Parse(orig5.Aliquota.ToString("########0.00"));
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteLine("Erro: " + ex.ToString());
                    Log.WriteLine("É permitido apenas tipos numérico para a TAG AliquotaDecimais, não é permitido espaço ou caracteres!");
                    dest4.Aliquota = decimal.Parse(orig5.Aliquota.ToString("########0.00"));
                }

                // Simples Nacional override. A configured AliquotaSimplesNacional replaces the
                // rate, and ValorIss is recomputed as services times rate divided by 100, rounded
                // to two decimals. For example, 1000.00 at 2.5 gives 25.00. If removeValorIss is
                // "sim", it is then set to zero.
                if (dest.OptanteSimplesNacional.Equals(1))
                {
                    string aliquotaSimplesNacional = Funcoes.FunGenericas.BuscaComplementosConfigurador(orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "AliquotaSimplesNacional");
                    if (!string.IsNullOrEmpty(aliquotaSimplesNacional))
                    {
                        dest4.Aliquota = decimal.Parse(aliquotaSimplesNacional);//Alíquota do Simples Nacional
                        dest4.ValorIss = dest4.ValorServicos * dest4.Aliquota / 100;
                        dest4.ValorIss = decimal.Parse(dest4.ValorIss.ToString("N" + 2));

                        string removeValorIss = Funcoes.FunGenericas.BuscaComplementosConfigurador(orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "removeValorIss");
                        if (removeValorIss.Equals("sim"))
                        {
                            dest4.ValorIss = decimal.Parse("0.00");
                        }
                    }
                }

                // AliquotaSpecified still comes from the request, so an overridden rate is written
                // only if the request marked it as specified.
                dest4.AliquotaSpecified = orig5.AliquotaSpecified;
                dest4.DescontoIncondicionado = orig5.DescontoIncondicionado;
                dest4.DescontoIncondicionadoSpecified = orig5.DescontoIncondicionadoSpecified;
                dest4.DescontoCondicionado = orig5.DescontoCondicionado;
                dest3.IssRetido = orig4.IssRetido;
                // When ISS is withheld (IssRetido 1), the responsible party is always written, and
                // a value of 0 is replaced by 1. Otherwise the element is suppressed.
                if (dest3.IssRetido == 1)
                {
                    dest3.ResponsavelRetencaoSpecified = true;
                    dest3.ResponsavelRetencao = orig4.ResponsavelRetencao;
                    if (dest3.ResponsavelRetencao == 0)
                    {
                        dest3.ResponsavelRetencao = 1;
                    }
                }
                else
                {
                    dest3.ResponsavelRetencaoSpecified = false;
                }
                dest3.ItemListaServico = orig4.ItemListaServico;
                string usarLayoutCamposJulioMt = FunGenericas.BuscaComplementosConfigurador(orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "usarLayoutCamposJulioMt");
                // With usarLayoutCamposJulioMt, a four-character item without a dot gets a dot
                // after its first two characters, so 0107 becomes 01.07. Items that already have a
                // dot, or have another length, pass unchanged.
                if (usarLayoutCamposJulioMt.Trim().ToLower().Equals("sim"))
                {
                    if (!dest3.ItemListaServico.Contains(".") && dest3.ItemListaServico.Length == 4)
                        dest3.ItemListaServico = dest3.ItemListaServico.Substring(0, 2) + "." + dest3.ItemListaServico.Substring(dest3.ItemListaServico.Length - 2, 2);
                }
                // CodigoCnae is copied, but setting CodigoCnaeSpecified to false keeps
                // XmlSerializer from writing it.
                dest3.CodigoCnaeSpecified = false;
                dest3.CodigoCnae = orig4.CodigoCnae;
                dest3.CodigoTributacaoMunicipio = orig4.CodigoTributacaoMunicipio;
                dest3.Discriminacao = orig4.Discriminacao;
                if (orig.Ambiente == "h")
                {
                    dest3.CodigoMunicipio = orig4.CodigoMunicipio;
                }
                else
                {
                    dest3.CodigoMunicipio = orig4.CodigoMunicipio;
                }
                // A null or empty service country code defaults to 1058.
                if (orig4.CodigoPais == null || orig4.CodigoPais == "")
                {
                    dest3.CodigoPais = "1058";
                }
                else
                {
                    dest3.CodigoPais = orig4.CodigoPais;
                }
                dest3.ExigibilidadeISS = orig4.ExigibilidadeISS;
                // MunicipioIncidencia always comes from the service municipality. It is written
                // when that code is positive; otherwise the request's own flag decides. In
                // homologation it is always written.
                dest3.MunicipioIncidencia = orig4.CodigoMunicipio;
                if (orig4.CodigoMunicipio > 0)
                {
                    dest3.MunicipioIncidenciaSpecified = true;
                }
                else
                {
                    dest3.MunicipioIncidenciaSpecified = orig4.MunicipioIncidenciaSpecified;
                }
                if (orig.Ambiente == "h")
                {
                    dest3.MunicipioIncidenciaSpecified = true;
                    dest3.MunicipioIncidencia = orig4.CodigoMunicipio;
                }
                dest3.NumeroProcesso = orig4.NumeroProcesso;

                dest.Prestador = new tcIdentificacaoPrestador();
                dest.Prestador.CpfCnpj = new tcCpfCnpj();
                // The provider inside each RPS takes the lot's Cnpj field and the RPS's own
                // municipal registration.
                dest.Prestador.CpfCnpj.Cnpj = conv.LoteRps.CpfCnpj.Cnpj;
                dest.Prestador.InscricaoMunicipal = orig2.Prestador.InscricaoMunicipal;

                // A Tomador element is created even when the request has none, and it then stays
                // empty.
                dest.Tomador = new tcDadosTomador();
                if (orig2.Tomador != null)
                {
                    tcDadosTomador destTomador = dest.Tomador;
                    nfsetipos.tcDadosTomador origTomador = orig2.Tomador;
                    if (origTomador.IdentificacaoTomador != null)
                    {
                        destTomador.IdentificacaoTomador = new tcIdentificacaoTomador();
                        if (origTomador.IdentificacaoTomador.CpfCnpj != null)
                        {
                            destTomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj();
                            if (origTomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj)
                            {
                                destTomador.IdentificacaoTomador.CpfCnpj.Cnpj = origTomador.IdentificacaoTomador.CpfCnpj.Item;
                            }
                            else
                            {
                                destTomador.IdentificacaoTomador.CpfCnpj.Cpf = origTomador.IdentificacaoTomador.CpfCnpj.Item;
                            }
                        }
                        destTomador.IdentificacaoTomador.InscricaoMunicipal = origTomador.IdentificacaoTomador.InscricaoMunicipal;
                    }
                    destTomador.RazaoSocial = origTomador.RazaoSocial;

                    if (origTomador.Endereco != null)
                    {
                        destTomador.Endereco = new tcEndereco();
                        destTomador.Endereco.Endereco = origTomador.Endereco.Endereco;
                        destTomador.Endereco.Numero = origTomador.Endereco.Numero;
                        destTomador.Endereco.Complemento = origTomador.Endereco.Complemento;
                        destTomador.Endereco.Bairro = origTomador.Endereco.Bairro;
                        destTomador.Endereco.CodigoMunicipioSpecified = origTomador.Endereco.CodigoMunicipioSpecified;

                        // tratamento para exportação
                        if (origTomador.Endereco.CodigoPais > 0 && origTomador.Endereco.CodigoPais != 1058)
                        {
                            // A positive taker country code other than 1058 replaces the
                            // municipality with 9999999. A code of zero or 1058 keeps the
                            // request's municipality.
                            destTomador.Endereco.CodigoMunicipio = 9999999;
                        }
                        else  // tratamento para exportação final
                        {
                            destTomador.Endereco.CodigoMunicipio = origTomador.Endereco.CodigoMunicipio;
                        }

                        destTomador.Endereco.Uf = origTomador.Endereco.Uf;
                        destTomador.Endereco.Cep = origTomador.Endereco.Cep;
                    }
                    if (origTomador.Contato != null)
                    {
                        destTomador.Contato = new tcContato();
                        destTomador.Contato.Telefone = origTomador.Contato.Telefone;
                        destTomador.Contato.Email = origTomador.Contato.Email;
                    }
                }
                // Intermediario is never sent, whatever the request holds.
                dest.Intermediario = null;
            }
            return conv;
        }
        /// <summary>
        /// Builds a substitution request: the cancellation of the NFS-e produced by the replaced
        /// RPS, plus the new RPS. The NFS-e number comes from the control file through
        /// BuscaNFporRPS, so the replaced RPS must have been sent or queried through this plugin
        /// first. Unlike the normal send, CPF and CNPJ are told apart by length, and most values
        /// are copied without configurator overrides.
        /// </summary>
        private SubstituirNfseEnvio ConverteSubstituirNfse(nfsetipos.BeltaroEnviarLoteRpsEnvio orig)
        {
            string sRegimeEspecialTributacao = Funcoes.FunGenericas.BuscaComplementosConfigurador(orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "regimeEspecialTributacao");
            SubstituirNfseEnvio cancela = new SubstituirNfseEnvio();
            cancela.SubstituicaoNfse = new SubstituirNfseEnvioSubstituicaoNfse();
            // Ids are built from the provider document so that AssinaXML can find them:
            // Substituicao_<cnpj> here, with Cancelamento_<cnpj> and rps<numero><serie> set below.
            cancela.SubstituicaoNfse.Id = "Substituicao_" + orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            cancela.SubstituicaoNfse.Pedido = new tcPedidoCancelamento();
            cancela.SubstituicaoNfse.Pedido.InfPedidoCancelamento = new tcInfPedidoCancelamento();
            cancela.SubstituicaoNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new tcIdentificacaoNfse();

            // Reads lotes/<cnpj>/<cnpj>.<numero>.<serie> using the replaced RPS's number and
            // series as given. For example, number 123 with series A reads <cnpj>.123.A.
            String NFporRPS = BuscaNFporRPS(orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.RpsSubstituido.Numero, orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.RpsSubstituido.Serie);
            cancela.SubstituicaoNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = NFporRPS;
            cancela.SubstituicaoNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.CodigoMunicipio;


            cancela.SubstituicaoNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new tcCpfCnpj();
            // A 14-character document goes into Cnpj; any other length goes into Cpf.
            if (orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item.Length == 14)
            {
                cancela.SubstituicaoNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Cnpj = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            }
            else
            {
                cancela.SubstituicaoNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Cpf = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            }

            cancela.SubstituicaoNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;
            cancela.SubstituicaoNfse.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;
            // The cancellation code is fixed at 1 and always written.
            cancela.SubstituicaoNfse.Pedido.InfPedidoCancelamento.CodigoCancelamento = 1;
            cancela.SubstituicaoNfse.Pedido.InfPedidoCancelamento.Id = "Cancelamento_" + orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;

            cancela.SubstituicaoNfse.Rps = new tcDeclaracaoPrestacaoServico();
            cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico = new tcInfDeclaracaoPrestacaoServico();
            for (int n = 0; n < orig.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps; n++)
            {
                nfsetipos.tcInfRps orig3 = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[n].InfDeclaracaoPrestacaoServico.Rps;
                nfsetipos.tcInfDeclaracaoPrestacaoServico orig2 = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[n].InfDeclaracaoPrestacaoServico;
                string info = orig3.IdentificacaoRps.Numero + orig3.IdentificacaoRps.Serie;//Campo pegará num RPS+serie
                // Example: RPS number 15 with series A gives the Id rps15A.
                cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Id = "rps" + info;

                cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Rps = new tcInfRps();
                cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps = new tcIdentificacaoRps();
                cancela.SubstituicaoNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = NFporRPS;
                cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero = orig3.IdentificacaoRps.Numero;
                cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie = orig3.IdentificacaoRps.Serie;
                cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo = orig3.IdentificacaoRps.Tipo;
                cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Rps.DataEmissao = orig3.DataEmissao;
                cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Rps.Status = orig3.Status;

                cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Competencia = orig2.Competencia;

                // Applies the same regimeEspecialTributacao override as the normal send. Unlike
                // the normal send, incentive, rate and ISS value are copied from the request
                // unchanged.
                if (!string.IsNullOrEmpty(sRegimeEspecialTributacao))
                {
                    cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.RegimeEspecialTributacaoSpecified = true;
                    cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.RegimeEspecialTributacao = Convert.ToSByte(sRegimeEspecialTributacao);
                }
                else
                {
                    cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.RegimeEspecialTributacaoSpecified = orig2.RegimeEspecialTributacaoSpecified;
                    cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.RegimeEspecialTributacao = orig2.RegimeEspecialTributacao;
                }

                cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.OptanteSimplesNacional = orig2.OptanteSimplesNacional;
                cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.IncentivoFiscal = orig2.IncentivoFiscal;

                cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico = new tcDadosServico();
                cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores = new tcValoresDeclaracaoServico();

                nfsetipos.tcDadosServico orig4 = orig2.Servico;
                nfsetipos.tcValoresDeclaracaoServico orig5 = orig2.Servico.Valores;
                cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorServicos = orig5.ValorServicos;
                cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorDeducoesSpecified = orig5.ValorDeducoesSpecified;
                cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorDeducoes = orig5.ValorDeducoes;
                cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorPisSpecified = orig5.ValorPisSpecified;
                cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorPis = orig5.ValorPis;
                cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCofinsSpecified = orig5.ValorCofinsSpecified;
                cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCofins = orig5.ValorCofins;
                cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorInssSpecified = orig5.ValorInssSpecified;
                cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorInss = orig5.ValorInss;
                cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIrSpecified = orig5.ValorIrSpecified;
                cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIr = orig5.ValorIr;
                cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCsllSpecified = orig5.ValorCsllSpecified;
                cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCsll = orig5.ValorCsll;
                cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.OutrasRetencoesSpecified = orig5.OutrasRetencoesSpecified;
                cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.OutrasRetencoes = orig5.OutrasRetencoes;
                cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIssSpecified = orig5.ValorIssSpecified;
                cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIss = orig5.ValorIss;
                cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.AliquotaSpecified = orig5.AliquotaSpecified;
                cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.Aliquota = orig5.Aliquota;
                cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.DescontoIncondicionadoSpecified = orig5.DescontoIncondicionadoSpecified;
                cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.DescontoIncondicionado = orig5.DescontoIncondicionado;
                cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.DescontoCondicionadoSpecified = orig5.DescontoCondicionadoSpecified;
                cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.DescontoCondicionado = orig5.DescontoCondicionado;
                cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.IssRetido = orig4.IssRetido;
                if (cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.IssRetido == 1)
                {
                    cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.ResponsavelRetencaoSpecified = true;
                    cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.ResponsavelRetencao = orig4.ResponsavelRetencao;
                    if (cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.ResponsavelRetencao == 0)
                    {
                        cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.ResponsavelRetencao = 1;
                    }
                }
                else
                {
                    cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.ResponsavelRetencaoSpecified = false;
                }
                cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.ItemListaServico = orig4.ItemListaServico;
                cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.CodigoCnaeSpecified = orig4.CodigoCnaeSpecified;
                cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.CodigoCnae = orig4.CodigoCnae;
                cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.CodigoTributacaoMunicipio = orig4.CodigoTributacaoMunicipio;
                cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Discriminacao = orig4.Discriminacao;
                cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.CodigoMunicipio = orig4.CodigoMunicipio;
                // The country code is copied as received, with no default.
                cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.CodigoPais = orig4.CodigoPais;
                cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.ExigibilidadeISS = orig4.ExigibilidadeISS;
                cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.MunicipioIncidencia = orig4.CodigoMunicipio;
                if (orig4.CodigoMunicipio > 0)
                {
                    cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.MunicipioIncidenciaSpecified = true;
                }
                else
                {
                    cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.MunicipioIncidenciaSpecified = orig4.MunicipioIncidenciaSpecified;
                }

                if (orig.Ambiente == "h")
                {
                    cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.MunicipioIncidenciaSpecified = true;
                    cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.MunicipioIncidencia = orig4.CodigoMunicipio;
                }
                cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.NumeroProcesso = orig4.NumeroProcesso;
                cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Prestador = new tcIdentificacaoPrestador();
                cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Prestador.InscricaoMunicipal = orig2.Prestador.InscricaoMunicipal;
                cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj = new tcCpfCnpj();

                if (orig2.Prestador.CpfCnpj.Item.Length == 14)
                {
                    cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.Cnpj = orig2.Prestador.CpfCnpj.Item;
                }
                else
                {
                    cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.Cpf = orig2.Prestador.CpfCnpj.Item;
                }

                // A taker whose address state is EX is treated as foreign. Its CPF/CNPJ
                // identification is then left out, while name, address and contact are still
                // copied.
                string iRetEstrangeiro = "N";
                if (orig2.Tomador != null)
                {
                    if (orig2.Tomador.Endereco != null)
                    {
                        if (orig2.Tomador.Endereco.Uf.ToUpper().Equals("EX"))
                        {
                            iRetEstrangeiro = "S";
                        }
                    }
                    Log.WriteLine("Estrangeiro=> " + iRetEstrangeiro);
                    cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador = new tcDadosTomador();
                    if (iRetEstrangeiro.Equals("N"))
                    {
                        if (orig2.Tomador.IdentificacaoTomador != null)
                        {
                            cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();
                            if (orig2.Tomador.IdentificacaoTomador.CpfCnpj != null)
                            {
                                cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj();
                                // A 14-character document goes into Cnpj and an 11-character one
                                // into Cpf. Any other length leaves both empty.
                                if (orig2.Tomador.IdentificacaoTomador.CpfCnpj.Item.Length == 14)
                                {
                                    cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj.Cnpj = orig2.Tomador.IdentificacaoTomador.CpfCnpj.Item;
                                }
                                if (orig2.Tomador.IdentificacaoTomador.CpfCnpj.Item.Length == 11)
                                {
                                    cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj.Cpf = orig2.Tomador.IdentificacaoTomador.CpfCnpj.Item;
                                }
                            }
                            cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.InscricaoMunicipal = orig2.Tomador.IdentificacaoTomador.InscricaoMunicipal;
                        }
                    }
                    cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.RazaoSocial = orig2.Tomador.RazaoSocial;

                    if (orig2.Tomador.Endereco != null)
                    {
                        cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco = new tcEndereco();
                        cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Endereco = orig2.Tomador.Endereco.Endereco;
                        cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Numero = orig2.Tomador.Endereco.Numero;
                        cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Complemento = orig2.Tomador.Endereco.Complemento;
                        cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Bairro = orig2.Tomador.Endereco.Bairro;
                        cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoMunicipioSpecified = orig2.Tomador.Endereco.CodigoMunicipioSpecified;
                        cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoMunicipio = orig2.Tomador.Endereco.CodigoMunicipio;
                        cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Uf = orig2.Tomador.Endereco.Uf;
                        cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Cep = orig2.Tomador.Endereco.Cep;
                    }
                    if (orig2.Tomador.Contato != null)
                    {
                        cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Contato = new tcContato();
                        cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Contato.Email = orig2.Tomador.Contato.Email;
                        cancela.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Contato.Telefone = orig2.Tomador.Contato.Telefone;
                    }
                }
            }

            return cancela;
        }
        /// <summary>
        /// Wraps the payload and credentials in a SOAP envelope inside the operation element and
        /// posts it with the client certificate. It then normalizes the reply: known prefixes are
        /// stripped and lowercase message tags are capitalized. A SOAP fault becomes a message list
        /// under TagResposta; otherwise the first TagResposta element is returned, or the whole
        /// reply when there is none.
        /// </summary>
        public string TransmiteHttps(string xml, string url, X509Certificate2 certificado, string cnpj, string username, string password, string operacao,
                                     string TagResposta)
        {
            String usarLayoutAvareSp = Funcoes.FunGenericas.BuscaComplementosConfigurador(cnpj, "usarLayoutAvareSp").ToLower();
            string usarLayoutCamposJulioMt = Funcoes.FunGenericas.BuscaComplementosConfigurador(cnpj, "usarLayoutCamposJulioMt").ToLower();
            // Missing credentials are only logged. The request is still sent with empty username
            // and password elements.
            if (username == "" || password == "")
            {
                Log.WriteLine("ERRO: Usuário/senha não informados!");
            }
            // Credentials follow the payload as siblings inside the operation element, for example
            // <ws:cancelarNfse><CancelarNfseEnvio>…</CancelarNfseEnvio><username>u</username><password>p</password></ws:cancelarNfse>.
            xml = xml + "<username>" + username + "</username><password>" + password + "</password>";
            string xmlsoap = "";
            // The two envelopes differ only in the order of their namespace declarations.
            if (usarLayoutCamposJulioMt.Equals("sim"))
                xmlsoap = "<soapenv:Envelope xmlns:xd=\"http://www.w3.org/2000/09/xmldsig#\" xmlns:ws=\"http://ws.issweb.fiorilli.com.br/\" xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\">";
            else
                xmlsoap = "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:ws=\"http://ws.issweb.fiorilli.com.br/\" xmlns:xd=\"http://www.w3.org/2000/09/xmldsig#\">";
            xml = xmlsoap + "<soapenv:Header/><soapenv:Body><" + operacao + ">" + xml + "</" + operacao + "></soapenv:Body></soapenv:Envelope>";
            // When the operation text carries a namespace declaration, as consultarNfsePorRps
            // does, the closing tag built above would repeat it. Replacing "/" plus the whole
            // operation text leaves a plain </ns4:consultarNfsePorRps>.
            if (xml.Contains("consultarNfsePorRps"))
            {
                xml = xml.Replace("/" + operacao, "/ns4:consultarNfsePorRps");
            }

            // The password is masked only in the log; the request still carries it.
            Log.WriteLine("Soap: \n" + xml.Replace("<password>" + password + "</password>", "<password>***</password>"));

            string desativaProtocolo = Funcoes.FunGenericas.BuscaComplementosConfigurador(cnpj, "DesativaProtocolo");
            // When DesativaProtocolo is "sim", the TLS settings stay as they are. Otherwise
            // ServicePointManager is changed for every later request in the process, not just this
            // one: TLS 1.0 to 1.2 are enabled and Expect: 100-continue is turned off.
            if (desativaProtocolo.Equals("sim"))
            {
                Log.WriteLine("Protocolo Desativado");
            }
            else
            {
                //Utilizado o TLS
                ServicePointManager.Expect100Continue = false;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }

            Log.WriteLine("url: " + url + " - operacao: " + operacao);
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.ClientCertificates.Add(certificado);
            req.Method = "POST";

            // With usarLayoutAvareSp, SOAPAction is the bare operation name from formataOperacao,
            // so ws:consultarLoteRps becomes consultarLoteRps. Otherwise it is the URL, a slash
            // and the full operation text, in quotes.
            if (usarLayoutAvareSp.Equals("sim"))
            {
                operacao = formataOperacao(operacao);
                req.Headers.Add("SOAPAction", operacao);

                Log.WriteLine("operação :" + operacao);

            }
            else
            {
                req.Headers.Add("SOAPAction", "\"" + url + "/" + operacao + "\"");
            }

            req.ContentType = "text/xml";
            // ContentLength is the UTF-8 byte count of the same string written below, so the two
            // agree.
            req.ContentLength = System.Text.Encoding.UTF8.GetByteCount(xml);
            Stream stm = req.GetRequestStream();
            int timeOut = 0;
            // The Timeout value is in milliseconds. A missing, zero, negative or non-numeric value
            // gives 900000 ms, which is 15 minutes.
            int.TryParse(Funcoes.FunGenericas.BuscaComplementosConfigurador(cnpj, "Timeout").Trim(), out timeOut);
            if (timeOut > 0)
            {
                Log.WriteLine("Timeout original: " + req.Timeout + "; alterado para: " + timeOut);
            }
            else
            {
                timeOut = 900000;
            }
            req.Timeout = timeOut;

            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(xml);

            stm.Write(bytes, 0, bytes.Length);
            stm.Close();



            // GetResponse throws WebException on an HTTP error status. Nothing here catches it, so
            // the caller receives the exception.
            WebResponse response = req.GetResponse();
            StreamReader reader = new StreamReader(response.GetResponseStream());
            string resposta = reader.ReadToEnd();
            // Removes the ii: prefix and renames the lowercase codigo, mensagem and correcao tags,
            // so MontaMensagemRetorno and the callers find Codigo, Mensagem and Correcao.
            resposta = resposta.Replace("ii:", "");
            resposta = resposta.Replace("<mensagem>", "<Mensagem>").Replace("</mensagem>", "</Mensagem>");
            resposta = resposta.Replace("<codigo>", "<Codigo>").Replace("</codigo>", "</Codigo>");
            resposta = resposta.Replace("<correcao>", "<Correcao>").Replace("</correcao>", "</Correcao>");
            Log.WriteLine("resposta\n" + resposta);
            byte[] rBytes = System.Text.Encoding.UTF8.GetBytes(resposta);
            resposta = System.Text.Encoding.UTF8.GetString(rBytes);
            // Removes the ns2, ns3 and ns4 prefixes and turns xmlns:ns2 into a default namespace
            // declaration. Elements that were prefixed with ns2 therefore keep their namespace
            // after losing the prefix.
            resposta = resposta.Replace("ns2:", "").Replace("ns3:", "").Replace("ns4:", "").Replace("xmlns:ns2", "xmlns");

            XmlDocument rd = new XmlDocument();
            rd.LoadXml(resposta);

            // A fault is recognised by an unprefixed <Fault> after the prefix removal. The message
            // is built only when Code, Reason and Detail all exist, using the first of each as
            // code, message and correction.
            if (resposta.Contains("<Fault>"))
            {
                XmlNodeList xCodes = rd.GetElementsByTagName("Code", "*");
                XmlNodeList xReasons = rd.GetElementsByTagName("Reason", "*");
                XmlNodeList xDetails = rd.GetElementsByTagName("Detail", "*");
                if (xCodes != null && xCodes.Count > 0 && xReasons != null && xReasons.Count > 0 && xDetails != null && xDetails.Count > 0)
                {
                    return "<" + TagResposta + "><ListaMensagemRetorno><MensagemRetorno><Codigo>" + xCodes[0].InnerText + "</Codigo><Mensagem>" + xReasons[0].InnerText + "</Mensagem><Correcao>" + xDetails[0].InnerText + "</Correcao></MensagemRetorno></ListaMensagemRetorno></" + TagResposta + ">";
                }
            }

            // The reply element is searched in any namespace, and only the first match is
            // returned, for example the response element inside the SOAP body.
            XmlNodeList defResp = rd.GetElementsByTagName(TagResposta, "*");
            Log.WriteLine("resposta convertida " + "<TagResposta>: " + TagResposta + "\n" + resposta);
            return defResp.Count > 0 ? defResp[0].OuterXml : resposta;
        }
        /// <summary>
        /// Reads the first line of the control file written by the send or lot query path. When the
        /// file is missing, it logs and returns an empty string. An existing but empty file makes
        /// ReadLine return null, so null is returned without the blank-number log.
        /// </summary>
        private string BuscaNFporRPS(string cnpj, string numRps, string serRps)
        {
            string arquivo = Path.Combine("lotes", cnpj, cnpj + "." + numRps + "." + serRps);
            string resposta = "";
            if (System.IO.File.Exists(arquivo))
            {
                StreamReader reader = new StreamReader(arquivo);
                resposta = reader.ReadLine();
                reader.Close();
                if (resposta == "")
                {
                    Log.WriteLine("ERRO: Numero da nota em branco no arquivo " + arquivo + "!");
                }
            }
            else
            {
                Log.WriteLine("ERRO: arquivo " + arquivo + " não encontrado!");
            }
            return resposta;
        }
        #endregion
        /// <summary>
        /// Rebuilds every MensagemRetorno of a reply as a string and reports the situation through
        /// situacao. That is the first Situacao element if there is one, 2 when E92 appears, and 3
        /// otherwise. Codigo and Mensagem are read as the first two children by position, and
        /// Correcao is added only when a third child has text. With no messages, a single E99
        /// message is returned, so the caller's list is never empty.
        /// </summary>
        private string MontaMensagemRetorno(string resp, ref string situacao)
        {
            string resp2 = "";
            situacao = "3";


            XmlDocument xd = new XmlDocument();
            xd.LoadXml(resp);
            XmlNodeList nodeMsg;
            XmlNodeList nodeSit;
            nodeMsg = xd.GetElementsByTagName("MensagemRetorno", "*");
            nodeSit = xd.GetElementsByTagName("Situacao", "*");

            resp2 = "";
            foreach (XmlNode node in nodeMsg)
            {
                resp2 = resp2 + "<MensagemRetorno><Codigo>" + node.ChildNodes.Item(0).InnerText +
                                    "</Codigo><Mensagem>" + node.ChildNodes.Item(1).InnerText + "</Mensagem>";
                if (node.ChildNodes.Item(2) != null && node.ChildNodes.Item(2).InnerText != "")
                {
                    resp2 = resp2 + "<Correcao>" + node.ChildNodes.Item(2).InnerText + "</Correcao>";
                }
                resp2 = resp2 + "</MensagemRetorno>";

            }
            if (nodeSit.Count > 0)
            {
                situacao = nodeSit[0].InnerText;//Situação do Lote (Enviar somente quando BeltaroConsultarLoteRps)
            }
            else
            {
                if (Situacao2(resp))//Quando sistema retornar E92
                {
                    situacao = "2";
                }
            }
            if (resp2 == "")
            {
                resp2 = "<MensagemRetorno><Codigo>E99</Codigo><Mensagem>Mensagem não retornada pela prefeitura</Mensagem></MensagemRetorno>";
            }
            return resp2;

        }
        //Situação = 3 "Erro de Processamento"
        private string MontaMensagemRetorno(string resp)
        {
            // Used where no situation is reported; the computed situation is discarded.
            string situacao = "";
            return MontaMensagemRetorno(resp, ref situacao);
        }
        /// <summary>
        /// Verifica se a resposta do ws mesmo nao retonado erro E92-Nao existe nota fiscal para o numero do Protocolo Informado.
        /// </summary>
        /// <param name="resp"></param>
        /// <returns></returns>
        private bool Situacao2(string resp)
        {
            // A plain substring test over the whole reply, so E92 anywhere, in a code or in
            // message text, counts.
            return resp.Contains("E92");


        }
        /// <summary>
        /// Strips the ns4: and ws: prefixes and the ns4 namespace declaration for the SOAPAction
        /// header. For example, the consultarNfsePorRps operation text becomes consultarNfsePorRps
        /// once the leftover space is trimmed.
        /// </summary>
        private string formataOperacao(string operacao)
        {
            string retorno = "";
            retorno = operacao.Replace("ns4:", "");
            retorno = retorno.Replace("xmlns:ns4=\"http://ws.issweb.fiorilli.com.br/\"", "");
            retorno = retorno.Replace("ws:", "");
            return retorno.Trim();
        }
        private string formataResposta(string resp)
        {
            resp = resp.	Replace("<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">", "").
                            Replace("<soap:Body>", "").
                            Replace("<consultarNfsePorRpsResponse xmlns:ns4=\"http://ws.issweb.fiorilli.com.br/\" xmlns:ns3=\"http://www.w3.org/2000/09/xmldsig#\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">", "").
                            Replace("<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">", "").
                            Replace("</ConsultarNfseRpsResposta>", "").
                            Replace("</consultarNfsePorRpsResponse>", "").
                            Replace("</soap:Body>", "").
                            Replace("</soap:Envelope>", "").
                            Replace("<InfNfse Id=\"45qm38p0poq94wwlb0uu648j0my1a33i\">", "<InfNfse>");
            Log.WriteLine("Resposta formatada: \n" + resp);
            return resp;
        }
        /// <summary>
        /// Builds a minimal CompNfse for the usarLayoutAvareSp layout. It uses the first Numero,
        /// CodigoVerificacao and DataEmissao found anywhere, plus the RPS identification when
        /// present, and the first Numero in document order becomes the NFS-e number. When Numero,
        /// CodigoVerificacao or DataEmissao is missing, the [0] lookup returns null and the
        /// concatenation throws.
        /// </summary>
        private string MontaCompNfse(string resp)
        {
            XmlDocument xd = new XmlDocument();
            xd.LoadXml(resp);
            XmlNodeList nodeNumero = xd.GetElementsByTagName("Numero", "*");
            // These lookups take no namespace argument and match by qualified name, which works
            // because TransmiteHttps removed the prefixes.
            XmlNodeList nodeNumNota = xd.GetElementsByTagName("IdentificacaoRps");
            XmlNodeList nodeInfo = xd.GetElementsByTagName("InfDeclaracaoPrestacaoServico");
            XmlNodeList nodeDataEmissaoRps = xd.GetElementsByTagName("DataEmissaoRps");
            XmlNodeList nodeCompetencia = xd.GetElementsByTagName("Competencia", "*");
            XmlNodeList nodeOptanteSimples = xd.GetElementsByTagName("OptanteSimplesNacional", "*");
            XmlNodeList nodeIncentivoFiscal = null;
            string xmlNumNota = "";
            string xmlSerie = "";
            string xmlTipo = "";
            string xmlDataEmissaoRps = "";
            if (nodeNumNota.Count > 0)
            {
                // RPS number, series and type are read as children 0, 1 and 2 of the first
                // IdentificacaoRps.
                xmlNumNota = nodeNumNota[0].ChildNodes[0].InnerText;//Tag NumeroRPS
                xmlSerie = nodeNumNota[0].ChildNodes[1].InnerText;//Tag SerieRPS
                xmlTipo = nodeNumNota[0].ChildNodes[2].InnerText;//Tag TipoRPS
            }
            if (nodeInfo != null && nodeInfo.Count > 0)
            {
                // The RPS emission date is the second child of InfDeclaracaoPrestacaoServico by
                // position. When that element is absent, a DataEmissaoRps element is used instead.
                xmlDataEmissaoRps = nodeInfo[0].ChildNodes[1].InnerText;
            }
            else if (nodeDataEmissaoRps != null && nodeDataEmissaoRps.Count > 0)
            {
                xmlDataEmissaoRps = nodeDataEmissaoRps[0].InnerText;
            }
            // A value shorter than 12 characters, such as a 10-character yyyy-MM-dd date, gets
            // T00:00:00 appended. An empty value becomes T00:00:00 on its own.
            if (xmlDataEmissaoRps.Length < 12)
                xmlDataEmissaoRps = xmlDataEmissaoRps + "T00:00:00";

            XmlNodeList nodeDataEmissaoNf = xd.GetElementsByTagName("DataEmissao", "*");
            XmlNodeList nodeCodVerificacao = xd.GetElementsByTagName("CodigoVerificacao", "*");


            if (nodeIncentivoFiscal != null && nodeIncentivoFiscal.Count > 0)
                nodeIncentivoFiscal = xd.GetElementsByTagName("IncentivoFiscal", "*");


            string resposta;
            resposta = "<CompNfse><Nfse><InfNfse><Numero>" + nodeNumero[0].InnerText +
                                    "</Numero><CodigoVerificacao>" + nodeCodVerificacao[0].InnerText +
                                    "</CodigoVerificacao><DataEmissao>" + nodeDataEmissaoNf[0].InnerText + "</DataEmissao>";
            if (nodeNumNota.Count > 0)
            {
                // Status is fixed at 1, and T00:00:00 is appended to the first Competencia
                // element's text.
                resposta = resposta +
                            "<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>" + xmlNumNota +
                            "</Numero><Serie>" + xmlSerie +
                            "</Serie><Tipo>" + xmlTipo +
                            "</Tipo></IdentificacaoRps><DataEmissao>" + xmlDataEmissaoRps +
                            "</DataEmissao> <Status>1</Status></Rps><Competencia>" + nodeCompetencia[0].InnerText +
                            "T00:00:00</Competencia></InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico>";
            }
            resposta = resposta + "</InfNfse></Nfse></CompNfse>";
            return resposta;
        }
    }
}

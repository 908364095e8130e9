/*
 * Runs the plugin's operations through IPluginSolucao against the local server from ServidorNfse:
 * sending, synchronous sending, substitution, lot, RPS and NFS-e queries, cancellation, error
 * replies and one layout option. Each helper loads a sample request, sets the RPS or NFS-e number,
 * calls the plugin with the server URL and certificate, and returns the XML string placed in the
 * ref parameter. Tests check replies against the NFS-e number the server stored under "lotes". The
 * server keeps state across tests, so each test uses its own RPS numbers.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using nfsecomum;
using Xunit;

namespace plugins.Testes
{
    /// <summary>
    /// Cada operação do plug-in, como o integrador a chama, contra o stand-in do web service.
    /// </summary>
    public class TrabalhosTeste : IClassFixture<ServidorNfse>, IDisposable
    {
        private readonly ServidorNfse servidor;
        private readonly IPluginSolucao plugin = new plugin_fiorilli();

        public TrabalhosTeste(ServidorNfse servidor)
        {
            this.servidor = servidor;
            // The complements file is also cleared before each test, in case an earlier class or
            // an aborted run left it behind.
            Entradas.SemComplementos();
        }

        public void Dispose()
        {
            Entradas.SemComplementos();
        }

        private static string Valor(string xml, string tag)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            // The "*" namespace matches elements with this local name in any namespace. Only the
            // first match in document order is returned, so "Numero" yields the NFS-e number only
            // when it comes before the RPS number. The result is null when no element matches.
            XmlNodeList nos = doc.GetElementsByTagName(tag, "*");
            return nos.Count > 0 ? nos[0].InnerText : null;
        }

        private static string NumeroNfseDoRps(int numeroRps)
        {
            // Reads lotes/<CNPJ>/<CNPJ>.<rps>.A, the file where the server stores the NFS-e number
            // for an RPS. Trim strips any surrounding whitespace, such as a trailing newline.
            return File.ReadAllText(Path.Combine("lotes", Entradas.CNPJ, Entradas.CNPJ + "." + numeroRps + ".A")).Trim();
        }

        private string Enviar(nfsetipos.BeltaroEnviarLoteRpsEnvio envio)
        {
            string resposta = "";
            // The plugin writes its reply into the ref string. If it writes nothing, the reply
            // stays "".
            plugin.BeltaroEnviarLoteRps(envio, servidor.Url, servidor.Certificado, ref resposta);
            return resposta;
        }

        private string ConsultarRps(int numeroRps, string senha = ServidorNfse.SENHA, string url = null)
        {
            nfsetipos.BeltaroConsultarNfseRpsEnvio envio = Entradas.Le<nfsetipos.BeltaroConsultarNfseRpsEnvio>("consultarrps.xml");
            envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero = numeroRps.ToString();
            // The password travels in the request envelope, so passing a different one here
            // triggers the server's authentication error.
            envio.Credenciais.Senha = senha;
            string resposta = "";
            // The url parameter lets one call go to another listener while still using the
            // fixture's certificate.
            plugin.BeltaroConsultarNfseRps(envio, url ?? servidor.Url, servidor.Certificado, ref resposta);
            return resposta;
        }

        private string ConsultarLote(string protocolo)
        {
            nfsetipos.BeltaroConsultarLoteRpsEnvio envio = Entradas.Le<nfsetipos.BeltaroConsultarLoteRpsEnvio>("consultarlote.xml");
            envio.ConsultarLoteRpsEnvio.Protocolo = protocolo;
            string resposta = "";
            plugin.BeltaroConsultarLoteRps(envio, servidor.Url, servidor.Certificado, ref resposta);
            return resposta;
        }

        private string Cancelar(string numeroNfse)
        {
            nfsetipos.BeltaroCancelarNfseEnvio envio = Entradas.Le<nfsetipos.BeltaroCancelarNfseEnvio>("cancelar.xml");
            envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = numeroNfse;
            string resposta = "";
            plugin.BeltaroCancelarNfse(envio, servidor.Url, servidor.Certificado, ref resposta);
            return resposta;
        }

        [Fact]
        public void EnviarLoteDevolveProtocoloEGuardaANfse()
        {
            string resposta = Enviar(Entradas.Lote(101));
            // A normal send is expected to return a Protocolo with no dot, unlike the
            // "number.series.type" form that substitution produces.
            Assert.Equal("1", Valor(resposta, "NumeroLote"));
            Assert.NotEmpty(Valor(resposta, "DataRecebimento"));
            Assert.DoesNotContain(".", Valor(resposta, "Protocolo"));
            Assert.Equal(NumeroNfseDoRps(101), Valor(ConsultarRps(101), "Numero"));
            // ServicePointManager.SecurityProtocol is a process-wide setting, and after the send
            // it must not include SSL3.
            Assert.False(ServicePointManager.SecurityProtocol.HasFlag(SecurityProtocolType.Ssl3));
        }

        [Fact]
        public void EnviarLoteSincronoDevolveAsNfse()
        {
            string resposta = "";
            plugin.BeltaroEnviarLoteRpsSincrono(Entradas.Lote(201), servidor.Url, servidor.Certificado, 1, 1, ref resposta);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(resposta);
            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
            // Reply elements sit in the ABRASF namespace, and XPath names without a prefix match
            // only elements in no namespace, so the prefix "n" is required.
            ns.AddNamespace("n", "http://www.abrasf.org.br/nfse.xsd");
            Assert.Equal(NumeroNfseDoRps(201), doc.SelectSingleNode("//n:ListaNfse/n:CompNfse/n:Nfse/n:InfNfse/n:Numero", ns).InnerText);
            Assert.Equal("201", doc.SelectSingleNode("//n:InfNfse//n:IdentificacaoRps/n:Numero", ns).InnerText);
        }

        [Fact]
        public void SubstituicaoCancelaANfseAnterior()
        {
            Enviar(Entradas.Lote(301));
            nfsetipos.BeltaroEnviarLoteRpsEnvio substituir = Entradas.Lote(302);
            // RPS 302 replaces RPS 301 (series A, type 1). The returned protocol is expected to be
            // 302's number, series and type joined by dots, and only 301 should then show
            // NfseCancelamento.
            substituir.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.RpsSubstituido =
                new nfsetipos.tcIdentificacaoRps { Numero = "301", Serie = "A", Tipo = 1 };

            Assert.Equal("302.A.1", Valor(Enviar(substituir), "Protocolo"));
            Assert.Contains("<NfseCancelamento", ConsultarRps(301));
            Assert.DoesNotContain("<NfseCancelamento", ConsultarRps(302));
        }

        [Fact]
        public void ConsultarLotePeloProtocoloOuPeloRps()
        {
            string protocolo = Valor(Enviar(Entradas.Lote(401)), "Protocolo");
            // The protocol returned by the send and the composite "401.A.1" must find the same
            // lot, each with Situacao 4.
            foreach (string consulta in new[] { protocolo, "401.A.1" })
            {
                string resposta = ConsultarLote(consulta);
                Assert.Equal("4", Valor(resposta, "Situacao"));
                Assert.Contains("<ListaNfse><CompNfse>", resposta);
                Assert.Equal(NumeroNfseDoRps(401), Valor(resposta, "Numero"));
            }
        }

        [Fact]
        public void ConsultarNfsePeloRps()
        {
            Enviar(Entradas.Lote(501));
            string resposta = ConsultarRps(501);
            // StartsWith checks the exact start of the reply: a UTF-8 declaration, the root in the
            // default ABRASF namespace without a prefix, and CompNfse as its first child.
            Assert.StartsWith("<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><CompNfse><Nfse", resposta);
            Assert.Contains("<IdentificacaoRps><Numero>501</Numero><Serie>A</Serie><Tipo>1</Tipo></IdentificacaoRps>", resposta);
        }

        [Fact]
        public void ConsultarNfsePeloNumero()
        {
            Enviar(Entradas.Lote(601));
            nfsetipos.BeltaroConsultarNfseEnvio envio = Entradas.Le<nfsetipos.BeltaroConsultarNfseEnvio>("consultarnfse.xml");
            // The query number is "20260" followed by the stored number padded to ten digits, so a
            // stored 12 becomes "202600000000012". The conversion tests show this form cut back to
            // the plain number.
            envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial = "20260" + NumeroNfseDoRps(601).PadLeft(10, '0');
            string resposta = "";
            plugin.BeltaroConsultarNfse(envio, servidor.Url, servidor.Certificado, ref resposta);
            Assert.Contains("<ListaNfse><CompNfse>", resposta);
            Assert.Equal(NumeroNfseDoRps(601), Valor(resposta, "Numero"));
            Assert.Contains("<Numero>601</Numero>", resposta);
        }

        [Fact]
        public void CancelarDevolveOCancelamentoNaVersao200()
        {
            Enviar(Entradas.Lote(701));
            string resposta = Cancelar("20260" + NumeroNfseDoRps(701).PadLeft(10, '0'));
            // The cancellation must come back under the version attribute "2.00", and an RPS query
            // must then also show it.
            Assert.Contains("<NfseCancelamento versao=\"2.00\"><Confirmacao>", resposta);
            Assert.Contains("<NfseCancelamento", ConsultarRps(701));
        }

        [Fact]
        public void ErrosDoServicoChegamComoMensagemRetorno()
        {
            Enviar(Entradas.Lote(801));
            // A second send of RPS 801 is expected to fail with code E10.
            string repetido = Enviar(Entradas.Lote(801));
            Assert.Contains("<ListaMensagemRetorno><MensagemRetorno><Codigo>E10</Codigo>", repetido);

            string loteDesconhecido = ConsultarLote("999999");
            // An unknown protocol is expected to give Situacao 2 with code E92.
            Assert.Equal("2", Valor(loteDesconhecido, "Situacao"));
            Assert.Equal("E92", Valor(loteDesconhecido, "Codigo"));

            string senhaErrada = ConsultarRps(801, "errada");
            // An authentication failure is expected to reach the caller as a MensagemRetorno with
            // code "Sender" and the server's message.
            Assert.Contains("<ListaMensagemRetorno><MensagemRetorno><Codigo>Sender</Codigo><Mensagem>Usuário ou senha inválidos</Mensagem>", senhaErrada);

            string nfseDesconhecida = Cancelar("202600000999999");
            // An unknown NFS-e number gives E79 and no cancellation block.
            Assert.DoesNotContain("NfseCancelamento", nfseDesconhecida);
            Assert.Equal("E79", Valor(nfseDesconhecida, "Codigo"));
        }

        [Fact]
        public void FalhaSemCodigoMotivoEDetalheChegaComoMensagemRetorno()
        {
            string url = ServidorNfse.UrlLivre();
            HttpListener falho = new HttpListener();
            falho.Prefixes.Add(url);
            falho.Start();
            // The listener answers a single request with a SOAP fault holding only faultcode and
            // faultstring. GetContext blocks, so it runs on a task while the plugin sends from the
            // test thread. The plugin is expected to turn such a fault into code E99.
            Task.Run(() =>
            {
                HttpListenerContext contexto = falho.GetContext();
                byte[] bytes = Encoding.UTF8.GetBytes("<S:Envelope xmlns:S=\"http://schemas.xmlsoap.org/soap/envelope/\"><S:Body><S:Fault><faultcode>S:Server</faultcode>" +
                                                      "<faultstring>Erro interno</faultstring></S:Fault></S:Body></S:Envelope>");
                contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
                contexto.Response.Close();
            });
            string resposta = ConsultarRps(501, url: url);
            falho.Stop();
            Assert.Equal("E99", Valor(resposta, "Codigo"));
        }

        [Fact]
        public void LayoutAvareSpMontaACompNfseDoRps()
        {
            Enviar(Entradas.Lote(901));
            // The complements file is written after the send, so only the RPS query uses this
            // layout option. The reply is then expected to contain the Rps block and a Competencia
            // element.
            Entradas.Complementos("<usarLayoutAvareSp>sim</usarLayoutAvareSp>");
            string resposta = ConsultarRps(901);
            Assert.Contains("<Rps><IdentificacaoRps><Numero>901</Numero><Serie>A</Serie><Tipo>1</Tipo></IdentificacaoRps>", resposta);
            Assert.Contains("<Competencia>2026-12-13T00:00:00</Competencia>", resposta);
        }
    }
}

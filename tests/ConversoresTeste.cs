/*
 * Tests the plugin's public conversion methods directly, with no web service, by turning envelopes
 * read from the sample files into the declaration, lot, cancellation and query types. Each test
 * builds its input through Entradas, may write a per-provider complements file, converts and
 * asserts on the result. Dispose deletes the complements file so that settings from one test do
 * not reach the next. Converte looks only at the first RPS of the lot.
 */
using System;
using nfse_fiorilli;
using plugins;
using Xunit;

namespace plugins.Testes
{
    /// <summary>
    /// Regras dos conversores públicos em que se apoiam o envio, o cancelamento e as consultas.
    /// </summary>
    public class ConversoresTeste : IDisposable
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so no state is carried between tests
        /// through this field.
        /// </summary>
        private readonly plugin_fiorilli plugin = new plugin_fiorilli();

        public void Dispose()
        {
            // Every test shares the complements file on disk. Deleting it here is enough only
            // because Entradas.cs turns off parallel test runs.
            Entradas.SemComplementos();
        }

        private tcInfDeclaracaoPrestacaoServico Converte(nfsetipos.BeltaroEnviarLoteRpsEnvio envio)
        {
            // Lots from Entradas.Lote come from enviar.xml, and this helper assumes that its list
            // holds at least one RPS.
            return plugin.ConverteEnviarLoteRpsSincronoEnvio(envio).LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico;
        }

        [Fact]
        public void ComplementosDoPrestadorMudamADeclaracao()
        {
            nfsetipos.BeltaroEnviarLoteRpsEnvio envio = Entradas.Lote(1);
            // All three stages below convert this same envelope, so only the complements file
            // differs between them.
            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.OptanteSimplesNacional = 1;

            Entradas.SemComplementos();
            tcInfDeclaracaoPrestacaoServico proprio = Converte(envio);
            Assert.False(proprio.RegimeEspecialTributacaoSpecified);
            // The rate and ISS pairs in this test fit one base of 1000: 5% gives 50.00 and 2.5%
            // gives 25.00.
            Assert.Equal(5.00m, proprio.Servico.Valores.Aliquota);
            Assert.Equal(50.00m, proprio.Servico.Valores.ValorIss);
            Assert.Equal("0107", proprio.Servico.ItemListaServico);

            // Three settings go in at once: special regime 6, a Simples rate of 2.5, and the
            // layout flag that the test expects to turn item "0107" into "01.07".
            Entradas.Complementos("<regimeEspecialTributacao>6</regimeEspecialTributacao><AliquotaSimplesNacional>2.5</AliquotaSimplesNacional>" +
                                  "<USARLAYOUTCAMPOSJULIOMT>sim</USARLAYOUTCAMPOSJULIOMT>");
            tcInfDeclaracaoPrestacaoServico comComplementos = Converte(envio);
            Assert.True(comComplementos.RegimeEspecialTributacaoSpecified);
            Assert.Equal(6, comComplementos.RegimeEspecialTributacao);
            Assert.Equal(2.5m, comComplementos.Servico.Valores.Aliquota);
            Assert.Equal(25.00m, comComplementos.Servico.Valores.ValorIss);
            Assert.Equal("01.07", comComplementos.Servico.ItemListaServico);

            // Writing the file again replaces every earlier setting. With removeValorIss the ISS
            // value is expected to be 0 even though the Simples rate is still set.
            Entradas.Complementos("<AliquotaSimplesNacional>2.5</AliquotaSimplesNacional><removeValorIss>sim</removeValorIss>");
            Assert.Equal(0m, Converte(envio).Servico.Valores.ValorIss);
        }

        [Fact]
        public void IssRetidoSemResponsavelFicaComOTomador()
        {
            nfsetipos.BeltaroEnviarLoteRpsEnvio envio = Entradas.Lote(1);
            // IssRetido is 1 and no responsible party is given, so the converter is expected to
            // fill ResponsavelRetencao with 1 and mark it specified.
            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.IssRetido = 1;
            tcDadosServico servico = Converte(envio).Servico;
            Assert.True(servico.ResponsavelRetencaoSpecified);
            Assert.Equal(1, servico.ResponsavelRetencao);
        }

        [Fact]
        public void TomadorNoExteriorRecebeMunicipio9999999()
        {
            nfsetipos.BeltaroEnviarLoteRpsEnvio envio = Entradas.Lote(1);
            // The sample's municipality code first passes through unchanged. Changing only
            // CodigoPais to 249 then makes the converter write 9999999.
            Assert.Equal(3504503, Converte(envio).Tomador.Endereco.CodigoMunicipio);
            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoPais = 249;
            Assert.Equal(9999999, Converte(envio).Tomador.Endereco.CodigoMunicipio);
        }

        [Fact]
        public void HomologacaoNumeraOLotePeloRpsMaisUm()
        {
            nfsetipos.BeltaroEnviarLoteRpsEnvio envio = Entradas.Lote(41);
            // With Ambiente "h" the lot number is expected to be the RPS number plus one: RPS 41
            // gives NumeroLote "42" and Id "lote42".
            envio.Ambiente = "h";
            tcLoteRps lote = plugin.ConverteEnviarLoteRpsSincronoEnvio(envio).LoteRps;
            Assert.Equal("42", lote.NumeroLote);
            Assert.Equal("lote42", lote.Id);
        }

        [Fact]
        public void CancelamentoEConsultaCortamONumeroDoIntegrador()
        {
            nfsetipos.BeltaroCancelarNfseEnvio cancelar = Entradas.Le<nfsetipos.BeltaroCancelarNfseEnvio>("cancelar.xml");
            // The 15-digit integrator number is expected to be cut to the plain number, so
            // "202600000000007" becomes "7".
            cancelar.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = "202600000000007";
            Assert.Equal("7", plugin.ConverteCancelarNfseEnvio(cancelar).Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);

            nfsetipos.BeltaroConsultarNfseEnvio consultar = Entradas.Le<nfsetipos.BeltaroConsultarNfseEnvio>("consultarnfse.xml");
            consultar.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial = "202600000000007";
            ConsultarNfseFaixaEnvioFaixa faixa = plugin.ConverteConsultarNfseEnvio(consultar).Faixa;
            // The start is compared as a number so that leading zeros in the output do not matter.
            // The end must equal the start, which makes the query a one-item range.
            Assert.Equal(7, long.Parse(faixa.NumeroNfseInicial));
            Assert.Equal(faixa.NumeroNfseInicial, faixa.NumeroNfseFinal);
        }
    }
}

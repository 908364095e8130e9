/*
 * Builds test inputs by deserializing the sample XML files found next to the test binaries, and
 * writes or removes the complements file that the plugin reads for per-provider settings. Callers
 * change only a few fields of each sample.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace plugins.Testes
{
    /// <summary>
    /// Entradas do integrador, lidas dos exemplos em exemplo/ como o integrador as lê.
    /// </summary>
    public static class Entradas
    {
        /// <summary>
        /// TrabalhosTeste also uses this CNPJ to find the folder where the server stores NFS-e
        /// numbers.
        /// </summary>
        public const string CNPJ = "11222333000181";

        public static T Le<T>(string arquivo)
        {
            // The path is built from the AppDomain base directory, not from the working directory,
            // so the samples must be copied to an "exemplo" folder beside the test assembly.
            using (StreamReader leitor = new StreamReader(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "exemplo", arquivo)))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
            }
        }

        public static nfsetipos.BeltaroEnviarLoteRpsEnvio Lote(int numeroRps)
        {
            nfsetipos.BeltaroEnviarLoteRpsEnvio envio = Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>("enviar.xml");
            nfsetipos.tcInfRps rps = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps;
            // The Id and the RPS number both take the given value. Tests choose distinct numbers
            // (101, 201, 301…) so that RPS sent to the shared server do not collide.
            rps.Id = numeroRps.ToString();
            rps.IdentificacaoRps.Numero = numeroRps.ToString();
            return envio;
        }

        public static void Complementos(string prestador)
        {
            // Each call overwrites the whole file and wraps the fragment in a prestador element
            // keyed by CNPJ, so a call replaces earlier settings instead of adding to them.
            File.WriteAllText(Funcoes.FunGenericas.ARQUIVO_COMPLEMENTOS, "<complementos><prestador cnpj=\"" + CNPJ + "\">" + prestador + "</prestador></complementos>");
        }

        public static void SemComplementos()
        {
            // File.Delete does not throw when the file is absent (as long as its folder exists),
            // so this can run both before and after each test.
            File.Delete(Funcoes.FunGenericas.ARQUIVO_COMPLEMENTOS);
        }
    }
}

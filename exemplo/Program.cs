// Exemplo que faz a parte do integrador, e só ela: lê a entrada, carrega o certificado,
// chama o plug-in por IPluginSolucao com o endereço dado e imprime a resposta.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using nfsecomum;

namespace exemplo
{
    public class Program
    {
        public static int Main(string[] args)
        {
            // The concrete plug-in is chosen only here and then used through IPluginSolucao, so
            // another implementation can be put in by changing just this line.
            IPluginSolucao plugin = new plugins.plugin_fiorilli();
            // With the single argument versao, no certificate or XML is needed; the three strings
            // start empty and are printed as the plug-in leaves them.
            if (args.Length == 1 && args[0] == "versao")
            {
                string versao = "";
                string producao = "";
                string homologacao = "";
                plugin.Versao(ref versao);
                plugin.RetornaURLs(ref producao, ref homologacao);
                Console.WriteLine("versao: " + versao);
                Console.WriteLine("producao: " + producao);
                Console.WriteLine("homologacao: " + homologacao);
                return 0;
            }
            // Any other run needs exactly five arguments: operation, URL, input XML path, PFX path
            // and PFX password.
            if (args.Length != 5)
            {
                Console.Error.WriteLine("uso: exemplo.exe versao");
                Console.Error.WriteLine("     exemplo.exe <enviar|enviarsincrono|consultarlote|consultarrps|consultarnfse|cancelar> <url> <envio.xml> <certificado.pfx> <senha>");
                return 1;
            }
            string url = args[1];
            // The certificate is loaded before the operation name is checked, so even an unknown
            // operation needs a readable PFX and the right password; a failure here throws, and
            // Main does not catch it.
            X509Certificate2 certificado = new X509Certificate2(args[3], args[4], X509KeyStorageFlags.Exportable);
            string resposta = "";
            switch (args[0])
            {
                case "enviar":
                    plugin.BeltaroEnviarLoteRps(Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>(args[2]), url, certificado, ref resposta);
                    break;
                case "enviarsincrono":
                    // The two 1 arguments fill the tentativas and intervalo parameters.
                    plugin.BeltaroEnviarLoteRpsSincrono(Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>(args[2]), url, certificado, 1, 1, ref resposta);
                    break;
                case "consultarlote":
                    plugin.BeltaroConsultarLoteRps(Le<nfsetipos.BeltaroConsultarLoteRpsEnvio>(args[2]), url, certificado, ref resposta);
                    break;
                case "consultarrps":
                    plugin.BeltaroConsultarNfseRps(Le<nfsetipos.BeltaroConsultarNfseRpsEnvio>(args[2]), url, certificado, ref resposta);
                    break;
                case "consultarnfse":
                    plugin.BeltaroConsultarNfse(Le<nfsetipos.BeltaroConsultarNfseEnvio>(args[2]), url, certificado, ref resposta);
                    break;
                case "cancelar":
                    plugin.BeltaroCancelarNfse(Le<nfsetipos.BeltaroCancelarNfseEnvio>(args[2]), url, certificado, ref resposta);
                    break;
                default:
                    Console.Error.WriteLine("operação desconhecida: " + args[0]);
                    return 1;
            }
            Console.WriteLine(resposta);
            return 0;
        }

        /// <summary>
        /// Deserializes the whole file as T; the root element must carry T's XML name, which for
        /// the nfsetipos classes is the class name because they declare no XmlRoot, or Deserialize
        /// throws InvalidOperationException. The using block closes the file even then.
        /// </summary>
        private static T Le<T>(string arquivo)
        {
            using (StreamReader leitor = new StreamReader(arquivo))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
            }
        }
    }
}

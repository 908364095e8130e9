/*
 * Starts the NFS-e web service executable under mono on a free loopback port and loads the client
 * certificate. It serves as an xUnit class fixture that every test in TrabalhosTeste shares. The
 * constructor returns only after the process prints one line, and Dispose kills the process. Tests
 * hand Url, Certificado and the credential constants to the plugin calls.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace plugins.Testes
{
    /// <summary>
    /// Sobe o stand-in do web service (servidor-nfse.exe) numa porta livre de 127.0.0.1.
    /// </summary>
    public class ServidorNfse : IDisposable
    {
        public const string USUARIO = "prestador";
        public const string SENHA = "segredo";
        public readonly string Url;
        public readonly X509Certificate2 Certificado;
        private readonly Process processo;

        public static string UrlLivre()
        {
            // Port 0 lets the operating system pick a free port. The listener stops right away so
            // the caller can bind that port itself.
            TcpListener porta = new TcpListener(IPAddress.Loopback, 0);
            porta.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)porta.LocalEndpoint).Port + "/";
            porta.Stop();
            return url;
        }

        public ServidorNfse()
        {
            Url = UrlLivre();

            // The server writes its files under the relative folder "lotes". Deleting it here
            // means NumeroNfseDoRps reads only files from this run.
            if (Directory.Exists("lotes"))
            {
                Directory.Delete("lotes", true);
            }
            string pasta = AppDomain.CurrentDomain.BaseDirectory;
            // The arguments are the quoted executable path, the URL, the user and the password.
            // Output is redirected so that the next line can read it.
            processo = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(pasta, "servidor-nfse.exe") + "\" " + Url + " " + USUARIO + " " + SENHA)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            // The first line of output is the only sign here that the server is ready. Without it,
            // the first request could arrive before the port is open.
            processo.StandardOutput.ReadLine();
            // The certificate file must sit beside the test assembly. Its key is loaded as
            // exportable.
            Certificado = new X509Certificate2(Path.Combine(pasta, "certificado-teste.pfx"), "teste", X509KeyStorageFlags.Exportable);
        }

        public void Dispose()
        {
            // The "lotes" folder stays in place until the next fixture constructor deletes it.
            processo.Kill();
        }
    }
}

// Stand-in for the mail server that mailsend sends through: a small SMTP server on the loopback
// address that offers STARTTLS and a login, and writes each message it receives to a folder as its
// own .eml file. The protocol work is done by the SmtpServer package.
// Arguments: port, folder, user, password.
using System;
using System.Buffers;
using System.IO;
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using SmtpServer;
using SmtpServer.ComponentModel;
using SmtpServer.Net;
using SmtpServer.Protocol;

namespace smtp
{
    sealed class Program
    {
        public static async Task Main(string[] args)
        {
            int port = int.Parse(args[0]);
            string folder = args[1];
            Directory.CreateDirectory(folder);

            // A self-signed certificate for localhost, made anew at each start. Its PEM file lets a
            // client such as Mono trust it. Mono's trust store files certificates by a hash of the
            // subject and keeps the first one under a hash, so each one gets a subject of its own.
            using RSA key = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost, SERIALNUMBER=" + Guid.NewGuid().ToString("N"), key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("localhost");
            request.CertificateExtensions.Add(names.Build());
            X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
            File.WriteAllText(Path.Combine(folder, "cert.pem"), certificate.ExportCertificatePem());

            var options = new SmtpServerOptionsBuilder()
                .ServerName("localhost")
                .Endpoint(endpoint => endpoint
                    .Endpoint(new IPEndPoint(IPAddress.Loopback, port))
                    .Certificate(certificate)
                    .AuthenticationRequired(true)
                    // Mono's SmtpClient speaks only TLS 1.0 after STARTTLS.
#pragma warning disable SYSLIB0039
                    .SupportedSslProtocols(SslProtocols.Tls | SslProtocols.Tls12))
#pragma warning restore SYSLIB0039
                .Build();

            var listeners = new EndpointListenerFactory();
            listeners.EndpointStarted += (sender, e) => Console.WriteLine("listening on " + e.EndpointDefinition.Endpoint);
            var services = new ServiceProvider();
            services.Add(listeners);
            services.Add(new FolderMessageStore(folder));
            services.Add(new OneUserAuthenticator(args[2], args[3]));

            await new SmtpServer.SmtpServer(options, services).StartAsync(CancellationToken.None);
        }
    }

    /// <summary>
    /// Writes each message as it was received to its own .eml file in the folder.
    /// </summary>
    sealed class FolderMessageStore : SmtpServer.Storage.MessageStore
    {
        private readonly string Folder;

        public FolderMessageStore(string Folder)
        {
            this.Folder = Folder;
        }

        public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            await File.WriteAllBytesAsync(Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".eml"), buffer.ToArray(), cancellationToken);
            return SmtpResponse.Ok;
        }
    }

    /// <summary>
    /// Accepts a login only for the one user and password given at start.
    /// </summary>
    sealed class OneUserAuthenticator : SmtpServer.Authentication.UserAuthenticator
    {
        private readonly string User;
        private readonly string Password;

        public OneUserAuthenticator(string User, string Password)
        {
            this.User = User;
            this.Password = Password;
        }

        public override Task<bool> AuthenticateAsync(ISessionContext context, string user, string password, CancellationToken token)
        {
            return Task.FromResult(user == User && password == Password);
        }
    }
}

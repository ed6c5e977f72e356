// Part of the AADE stand-in (see Program.cs): an SMTP server on the SmtpServer package, with TLS on
// connect and through STARTTLS, login with the user and password of the data, and the messages it
// receives kept for the caller to read back. Its certificate, self-signed for localhost, is made at
// start and trusted for the current user (its public part in the user's Root store) while it runs.
using System.Buffers;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace MyDataDocs.Stubs;

/// <summary>A message as received: the envelope's sender and recipients and the raw MIME text.</summary>
public sealed record ReceivedMail(string From, IReadOnlyList<string> To, byte[] Data);

public sealed class StubSmtp : IAsyncDisposable
{
    private readonly SmtpServer.SmtpServer _server;
    private readonly X509Certificate2 _trusted;
    private readonly CancellationTokenSource _stop = new();
    private readonly List<ReceivedMail> _received = [];

    public int SslPort { get; }
    public int StartTlsPort { get; }
    /// <summary>How many connections were opened.</summary>
    public int Sessions => _sessions;
    private int _sessions;

    public IReadOnlyList<ReceivedMail> Received { get { lock (_received) return _received.ToList(); } }

    private StubSmtp(SmtpAccount account, int sslPort, int startTlsPort)
    {
        (SslPort, StartTlsPort) = (sslPort, startTlsPort);
        var cert = Certificate();
        _trusted = X509CertificateLoader.LoadCertificate(cert.RawData);
        using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Add(_trusted);
        }
        var options = new SmtpServerOptionsBuilder().ServerName("localhost")
            .Endpoint(b => b.Endpoint(new IPEndPoint(IPAddress.Loopback, sslPort)).IsSecure(true).Certificate(cert).AuthenticationRequired(true))
            .Endpoint(b => b.Endpoint(new IPEndPoint(IPAddress.Loopback, startTlsPort)).Certificate(cert).AuthenticationRequired(true)
                .AllowUnsecureAuthentication(false))
            .Build();
        var services = new SmtpServer.ComponentModel.ServiceProvider();
        services.Add(new Store(this));
        services.Add(new Login(account));
        _server = new SmtpServer.SmtpServer(options, services);
        _server.SessionCreated += (_, _) => Interlocked.Increment(ref _sessions);
    }

    /// <summary>Starts on the given ports; 0 takes a free one.</summary>
    public static StubSmtp Start(SmtpAccount account, int sslPort = 0, int startTlsPort = 0)
    {
        var smtp = new StubSmtp(account, sslPort > 0 ? sslPort : FreePort(), startTlsPort > 0 ? startTlsPort : FreePort());
        _ = smtp._server.StartAsync(smtp._stop.Token);
        return smtp;
    }

    private static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    private static X509Certificate2 Certificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var made = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(7));
        // SslStream wants the key from a PFX on this platform.
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _server.Shutdown();
        await Task.WhenAny(_server.ShutdownTask, Task.Delay(5000));
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Remove(_trusted);
    }

    private sealed class Store(StubSmtp smtp) : MessageStore
    {
        public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction,
            ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            var mail = new ReceivedMail($"{transaction.From.User}@{transaction.From.Host}",
                transaction.To.Select(t => $"{t.User}@{t.Host}").ToList(), buffer.ToArray());
            lock (smtp._received) smtp._received.Add(mail);
            return Task.FromResult(SmtpResponse.Ok);
        }
    }

    private sealed class Login(SmtpAccount account) : IUserAuthenticator
    {
        public Task<bool> AuthenticateAsync(ISessionContext context, string user, string password, CancellationToken cancellationToken) =>
            Task.FromResult(user == account.User && password == account.Password);
    }
}

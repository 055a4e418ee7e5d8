/*
 * Builds opened ClickHouse connections from the configured connection string. When an SSL CA token
 * is configured, the constructor creates one HttpClient. Its handler accepts gzip and deflate
 * responses and checks the server certificate against that CA. Every connection opened afterwards
 * reuses that client; without a token, connections are created without a supplied client. Callers
 * receive connections that are already open and must dispose them, while the provider disposes
 * only the shared client.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using ClickHouse.Client.ADO;
using Microsoft.Extensions.Options;

namespace Telvalor.Techno.Historizer.ClickHouse;

public class ClickHouseConnectionProvider : IClickHouseConnectionProvider, IDisposable
{
    private readonly string _connectionString;
    private readonly HttpClient? _httpClient;

    public ClickHouseConnectionProvider(IOptions<HistorianSection> options)
    {
        _connectionString = options.Value.ConnectionString;
        
        // Without a token, _httpClient stays null and both open methods fall back to the
        // constructor that takes only the connection string.
        if (options.Value.SslCaToken is not null)
        {
            var sslCaTokenBytes = Encoding.ASCII.GetBytes(options.Value.SslCaToken);
            // The token's ASCII bytes are parsed as a certificate, and that certificate becomes
            // the only root the validation callback trusts.
            var caCertificate = new X509Certificate2(sslCaTokenBytes);

            // Needed to add certificate validation
            var httpClientHandler = new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                ServerCertificateCustomValidationCallback = (_, certificate, _, errors) =>
                    ValidateServerCertificate(certificate, errors, caCertificate),
            };

            httpClientHandler.ClientCertificates.Add(new X509Certificate2(sslCaTokenBytes));

            _httpClient = new HttpClient(httpClientHandler);
        }
    }

    /// <summary>
    /// Accepts certificates the platform already trusts. Otherwise it accepts a certificate only if
    /// its chain can be built up to the configured CA.
    /// </summary>
    private static bool ValidateServerCertificate(X509Certificate2? certificate, SslPolicyErrors errors, X509Certificate2 caCertificate)
    {
        if (errors == SslPolicyErrors.None)
            return true;

        // These errors are rejected outright because the chain build below checks trust only, so
        // it could not catch a missing certificate or a host name mismatch.
        if (certificate is null
            || (errors & SslPolicyErrors.RemoteCertificateNotAvailable) != 0
            || (errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
            return false;

        using var chain = new X509Chain();
        // CustomRootTrust ignores the system root store, so the build succeeds only when the chain
        // ends at caCertificate; revocation is not checked.
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(caCertificate);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        return chain.Build(certificate);
    }

    public ClickHouseConnection OpenConnection()
    {
        var connection = _httpClient is null
            ? new ClickHouseConnection(_connectionString)
            : new ClickHouseConnection(_connectionString, _httpClient);
        connection.Open();
        return connection;
    }
    
    /// <summary>
    /// Each setting is prefixed and appended, so "max_threads=4" turns "Host=h" into "Host=h;
    /// set_max_threads=4". An empty array uses the plain connection string.
    /// </summary>
    public ClickHouseConnection OpenConnectionWithSettings(params string[] settings)
    {
        if (!settings.Any()) return OpenConnection();
        var settingsString = string.Join("; ", settings.Select(x => $"set_{x}"));
        var connectionString = _connectionString + "; " + settingsString;
        var connection = _httpClient is null
            ? new ClickHouseConnection(connectionString)
            : new ClickHouseConnection(connectionString, _httpClient);
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Disposing the provider also disposes the client that all its connections were given.
    /// </summary>
    public void Dispose() => _httpClient?.Dispose();
}

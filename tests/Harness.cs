using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Hostpanel.Sdk.Plugins.Certificates;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Store;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Renrelia.Hostpanel.Plugins.TheSslStore.Application;
using TheSslStoreSandbox;

namespace Renrelia.Hostpanel.Plugins.TheSslStore.Tests;

/// <summary>An API handler that records what is sent and answers as it is told.</summary>
internal sealed class Recorded(Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> answer) : HttpMessageHandler
{
    /// <summary>
    /// Every request URI, in the order sent. Each one is added before the answer is produced, so
    /// calls whose answer fails are still counted.
    /// </summary>
    public List<Uri> Sent { get; } = [];

    /// <summary>Passes every request on to the API stand-in.</summary>
    public static Recorded Over(HttpMessageHandler api)
    {
        var invoker = new HttpMessageInvoker(api);
        return new Recorded(invoker.SendAsync);
    }

    /// <summary>Answers 200 with the JSON that <paramref name="json"/> gives for the operation's path.</summary>
    public static Recorded Answering(Func<string, string> json) =>
        new((request, _) => Task.FromResult(Answer(request, json(request.RequestUri!.AbsolutePath[6..]))));

    public static HttpResponseMessage Answer(HttpRequestMessage request, string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { RequestMessage = request, Content = new StringContent(json, Encoding.UTF8, "application/json") };

    /// <summary>
    /// The path is given without the prefix and must match exactly, trailing slash included:
    /// Count("order/neworder/").
    /// </summary>
    public int Count(string path) => Sent.Count(uri => uri.AbsolutePath == "/rest/" + path);

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Sent.Add(request.RequestUri!);
        return answer(request, ct);
    }
}

/// <summary>The panel's part in the tests: a server row, services and the provider over an API.</summary>
internal static class Panel
{
    public const string PartnerCode = "partner";
    public const string AuthToken = "token";
    public const string CommonName = "www.example.com";

    public static readonly PanelServerConnection Server = new("server-1", PartnerCode, AuthToken);

    public static readonly CertificateDcvChoice Email =
        new(CertificateDcvMethod.Email, new Dictionary<string, string> { [CommonName] = "admin@example.com" });

    public static TheSslStoreSandboxApi Sandbox() => new(PartnerCode, AuthToken);

    /// <summary>
    /// A setting that is not passed is stored as null and reads back as unset, which gives the
    /// sandbox mode and the default currency.
    /// </summary>
    public static TheSslStoreProvisioningProvider Provider(
        HttpMessageHandler api, IPluginStore? store = null, string? mode = null, string? currency = null) =>
        new(new ConfigurationBuilder()
                .AddInMemoryCollection(new Dictionary<string, string?>
                {
                    [$"{TheSslStoreProvisioningProvider.PluginId}:mode"] = mode,
                    [$"{TheSslStoreProvisioningProvider.PluginId}:currency"] = currency,
                })
                .Build(),
            NullLogger<TheSslStoreProvisioningProvider>.Instance,
            new SandboxPanelTransport(api),
            store ?? new InMemoryPluginStore());

    public static string Csr()
    {
        // Each call makes a new 2048-bit RSA key, so no two CSRs are alike. The key is disposed of
        // once the PEM has been written.
        using var key = RSA.Create(2048);
        return new CertificateRequest($"CN={CommonName}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSigningRequestPem();
    }

    public static CertificateOrderContext Order(
        string reference, string product = "sandboxdv", CertificateDcvChoice? dcv = null, string serviceId = "S1") =>
        new(Server, new PanelService(serviceId, null), reference, product, 12, Csr(), CommonName, dcv ?? Email, []);

    public static PanelAccountContext Account(string? provisioningRef) => new(Server, new PanelService("S1", provisioningRef));

    public static CertificateActionContext Action(string? provisioningRef) =>
        new(Server, new PanelService("S1", provisioningRef), "no longer needed");
}

/// <summary>A root, an intermediate under it and two leaves under that, as PEM.</summary>
internal static class Chain
{
    public static readonly string Root;
    public static readonly string Intermediate;
    public static readonly string Leaf;
    public static readonly string OtherLeaf;

    /// <summary>
    /// The intermediate is copied together with its private key so that it can sign the leaves. The
    /// leaf serial 0x0A 0xBC is what the bundle test expects as "0ABC". Only the PEM text outlives
    /// this constructor, because every certificate is disposed of.
    /// </summary>
    static Chain()
    {
        var now = DateTimeOffset.UtcNow;
        using var root = Request("CN=Test Root", true, out _).CreateSelfSigned(now.AddDays(-1), now.AddYears(2));
        using var intermediateUnkeyed = Request("CN=Test Intermediate", true, out var intermediateKey)
            .Create(root, now.AddDays(-1), now.AddYears(1), [1]);
        using var intermediate = intermediateUnkeyed.CopyWithPrivateKey(intermediateKey);
        using var leaf = Request("CN=a.example", false, out _).Create(intermediate, now, now.AddDays(90), [0x0A, 0xBC]);
        using var otherLeaf = Request("CN=b.example", false, out _).Create(intermediate, now, now.AddDays(90), [3]);
        (Root, Intermediate, Leaf, OtherLeaf) = (root.ExportCertificatePem(), intermediate.ExportCertificatePem(),
            leaf.ExportCertificatePem(), otherLeaf.ExportCertificatePem());
    }

    /// <summary>
    /// Each call gets a fresh P-256 key. The basic-constraints CA flag separates the root and
    /// intermediate, which are authorities, from the two leaves.
    /// </summary>
    private static CertificateRequest Request(string subject, bool authority, out ECDsa key)
    {
        key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(authority, false, 0, true));
        return request;
    }
}

// The panel's part and no more: creates the plugin over the TheSSLStore API stand-in and an
// in-memory store, then runs one job a command read from standard input, printing each outcome.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Hostpanel.Sdk.Plugins.Certificates;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Renrelia.Hostpanel.Plugins.TheSslStore.Application;
using Renrelia.Hostpanel.Plugins.TheSslStore.Domain.Exceptions;
using TheSslStoreSandbox;

// The sandbox is created with these credentials, and they are also the server row's defaults. A
// different --partner-code or --auth-token therefore gets every call answered with the API's error
// flag.
const string SandboxPartnerCode = "sandbox-partner";
const string SandboxAuthToken = "sandbox-token";
const string Plugin = TheSslStoreProvisioningProvider.PluginId;

// --mode and --currency map under the plugin's own section as "PluginId:mode" and
// "PluginId:currency", which is where the provider reads them. The two credentials map to
// top-level keys, read when the server row is built.
var configuration = new ConfigurationBuilder()
    .AddCommandLine(args, new Dictionary<string, string>
    {
        ["--mode"] = $"{Plugin}:mode",
        ["--currency"] = $"{Plugin}:currency",
        ["--partner-code"] = "partner-code",
        ["--auth-token"] = "auth-token",
    })
    .Build();
// Every log level goes to standard error, which keeps standard output to one result line per
// command.
using var logging = LoggerFactory.Create(builder =>
    builder.AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace));
var transport = new SandboxPanelTransport(new TheSslStoreSandboxApi(SandboxPartnerCode, SandboxAuthToken));
var provider = new TheSslStoreProvisioningProvider(
    configuration, logging.CreateLogger<TheSslStoreProvisioningProvider>(), transport, new InMemoryPluginStore());

var server = new PanelServerConnection(
    "server-1", configuration["partner-code"] ?? SandboxPartnerCode, configuration["auth-token"] ?? SandboxAuthToken);
// provisioningRefs maps a service id to the provisioning reference the plugin last returned for
// it, which Service attaches to later commands. serviceOfReference maps an order's service
// reference to its service id, so "find REFERENCE" can store its result under that service.
var provisioningRefs = new Dictionary<string, string?>();
var serviceOfReference = new Dictionary<string, string>();
var json = new JsonSerializerOptions
{
    Converters = { new JsonStringEnumConverter() },
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
};
var ct = CancellationToken.None;

// The loop ends at the end of input, when ReadLine returns null.
while (Console.ReadLine() is { } line)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0 || words[0].StartsWith('#'))
        continue;

    try
    {
        // Order, find, reissue and renew pass through Keep, which records the new reference. For
        // "renew OLD NEW REF ...", the previous reference comes from OLD and the result is kept
        // under NEW, because OrderOf reads its service id at index 2. "find" checks its argument
        // first, so words[1] cannot be out of range. It stores nothing for a reference not ordered
        // in this run. Reissue takes "SERVICE COMMON_NAME CSR_FILE DCV [SANS]".
        object result = words[0] switch
        {
            "products" => await provider.ListProductsAsync(new CertificateCatalogContext(server), ct),
            "test" => await provider.TestServerConnectionAsync(new PanelTestConnectionContext(server), ct),
            "order" => Keep(Arg(words, 1), await provider.OrderAsync(OrderOf(words, 1), ct)),
            "find" => Keep(
                serviceOfReference.GetValueOrDefault(Arg(words, 1)),
                await provider.FindOrderAsync(new CertificateFindContext(server, words[1]), ct)),
            "status" => await provider.GetStatusAsync(new PanelAccountContext(server, Service(Arg(words, 1))), ct),
            "download" => await provider.DownloadAsync(new PanelAccountContext(server, Service(Arg(words, 1))), ct),
            "reissue" => Keep(Arg(words, 1), await provider.ReissueAsync(
                new CertificateReissueContext(
                    server, Service(Arg(words, 1)), File.ReadAllText(Arg(words, 3)), Arg(words, 2),
                    DcvOf(Arg(words, 4), words[2]), SansOf(words, 5)),
                ct)),
            "renew" => Keep(Arg(words, 2), await provider.RenewAsync(
                new CertificateRenewContext(Service(Arg(words, 1)).ProvisioningRef, OrderOf(words, 2)), ct)),
            "cancel" => await provider.CancelAsync(ActionOf(words), ct),
            "revoke" => await provider.RevokeAsync(ActionOf(words), ct),
            _ => throw new FormatException($"'{words[0]}' is no command"),
        };
        // For example: products: {"IsSuccess":...}. Each command's output is its name followed by
        // the result as JSON.
        Console.WriteLine($"{words[0]}: {JsonSerializer.Serialize(result, json)}");
    }
    catch (Exception exception) when (exception is FormatException or IOException or UnauthorizedAccessException or JsonException)
    {
        // Bad numbers and unknown commands (FormatException), unreadable files and malformed
        // organisation JSON are reported here, and the loop goes on. Any other exception ends the
        // program.
        Console.WriteLine($"{words[0]}: cannot read the command: {exception.Message}");
    }
    catch (TheSslStoreApiException exception)
    {
        Console.WriteLine($"{words[0]}: failed: {exception.Message}");
    }
}

// order SERVICE_ID REFERENCE PRODUCT MONTHS COMMON_NAME CSR_FILE DCV [SANS|-] [ORGANISATION_JSON]
CertificateOrderContext OrderOf(string[] words, int at)
{
    // The organisation is read only when a ninth argument after the command exists. The two
    // options make a missing required field, or a null in a non-nullable one, throw JsonException.
    var organisation = words.Length > at + 8
        ? JsonSerializer.Deserialize<CertificateOrganizationContact>(
            File.ReadAllText(words[at + 8]),
            new JsonSerializerOptions { RespectRequiredConstructorParameters = true, RespectNullableAnnotations = true })
        : null;
    // The reference is mapped to its service so that a later "find" with this reference knows
    // which service to update.
    serviceOfReference[Arg(words, at + 1)] = Arg(words, at);
    return new CertificateOrderContext(
        server, Service(words[at]), words[at + 1], Arg(words, at + 2), int.Parse(Arg(words, at + 3)),
        File.ReadAllText(Arg(words, at + 5)), Arg(words, at + 4), DcvOf(Arg(words, at + 6), words[at + 4]),
        SansOf(words, at + 7), organisation);
}

// The reason is every word after the service id, joined by single spaces, or "" when there are
// none. Arg runs first, so words[2..] always has a start in range.
CertificateActionContext ActionOf(string[] words) =>
    new(server, Service(Arg(words, 1)), string.Join(' ', words[2..]));

// A service not ordered or found in this run gets a null provisioning reference.
PanelService Service(string serviceId) => new(serviceId, provisioningRefs.GetValueOrDefault(serviceId));

// Only a result that carries a value replaces the stored reference. A refusal leaves the earlier
// one, and a null service id stores nothing.
ValueResult<CertificateOrderState, PanelRefusalReason> Keep(
    string? serviceId, ValueResult<CertificateOrderState, PanelRefusalReason> result)
{
    if (serviceId is not null && result.Value is { } state)
        provisioningRefs[serviceId] = state.ProvisioningRef;
    return result;
}

// For example, "status" with no service id throws "'status' misses argument 1", which is reported
// as an unreadable command.
static string Arg(string[] words, int at) =>
    at < words.Length ? words[at] : throw new FormatException($"'{words[0]}' misses argument {at}");

// email:ADDRESS (the approver of the common name), file or dns
static CertificateDcvChoice DcvOf(string dcv, string commonName) => dcv switch
{
    "file" => new CertificateDcvChoice(CertificateDcvMethod.File),
    "dns" => new CertificateDcvChoice(CertificateDcvMethod.Dns),
    _ when dcv.StartsWith("email:", StringComparison.Ordinal) =>
        new CertificateDcvChoice(CertificateDcvMethod.Email, new Dictionary<string, string> { [commonName] = dcv[6..] }),
    _ => throw new FormatException($"'{dcv}' is no DCV choice: email:ADDRESS, file or dns"),
};

// A missing SANs argument, or "-", gives no SANs. Empty items are dropped, so "a.com,,b.com" gives
// two names.
static IReadOnlyList<string> SansOf(string[] words, int at) =>
    at < words.Length && words[at] != "-" ? words[at].Split(',', StringSplitOptions.RemoveEmptyEntries) : [];

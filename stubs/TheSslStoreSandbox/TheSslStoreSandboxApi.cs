// Stand-in for TheSSLStore's REST API: answers the plugin's POSTs under /rest/ in process, with no
// network and no port. It sells from its own catalogue data file (catalog.json), keeps its orders in
// memory, and issues domain-validated orders at once under its own CA, made in memory. It has no
// vetting staff, so an OV or EV order stays pending.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

namespace TheSslStoreSandbox;

/// <summary>Answers as TheSSLStore's API does, for the one partner code and auth token it is created with.</summary>
public sealed class TheSslStoreSandboxApi : HttpMessageHandler
{
    private const string Issued = "Active";
    private const string Pending = "Pending";
    private const string Refunded = "Refunded";
    private const string Revoked = "Revoked";
    private const int DomainValidated = 1;

    private readonly string _partnerCode;
    private readonly string _authToken;
    private readonly JsonArray _catalog;
    private readonly X509Certificate2 _root;
    private readonly X509Certificate2 _intermediate;
    private readonly List<Order> _orders = [];
    private readonly Lock _gate = new();
    private int _lastOrderId;
    private int _lastRefundId;

    public TheSslStoreSandboxApi(string partnerCode, string authToken)
    {
        _partnerCode = partnerCode;
        _authToken = authToken;
        using (var catalog = typeof(TheSslStoreSandboxApi).Assembly.GetManifestResourceStream("catalog.json")!)
            _catalog = JsonNode.Parse(catalog)!.AsArray();

        var now = DateTimeOffset.UtcNow;
        _root = Authority("CN=Sandbox Stand-in Root CA").CreateSelfSigned(now.AddDays(-1), now.AddYears(10));
        var intermediateKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var intermediate = Authority("CN=Sandbox Stand-in Issuing CA", intermediateKey);
        using var unkeyed = intermediate.Create(_root, now.AddDays(-1), now.AddYears(9), Serial());
        _intermediate = unkeyed.CopyWithPrivateKey(intermediateKey);
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Func<JsonObject, JsonNode?>? operation = request.RequestUri!.AbsolutePath switch
        {
            "/rest/product/query/" => Products,
            "/rest/order/neworder/" => NewOrder,
            "/rest/order/status/" => body => Find(body) is { } order ? ToJson(order) : null,
            "/rest/order/download/" => Download,
            "/rest/order/reissue/" => Reissue,
            "/rest/order/refundrequest/" => RequestRefund,
            "/rest/order/refundstatus/" => RefundStatus,
            "/rest/order/certificaterevokerequest/" => Revoke,
            _ => null,
        };
        if (operation is null)
            return new HttpResponseMessage(HttpStatusCode.NotFound) { RequestMessage = request };

        var body = JsonNode.Parse(await request.Content!.ReadAsStringAsync(ct))!.AsObject();
        JsonNode? answer = null;
        lock (_gate)
        {
            if ((string?)body["AuthRequest"]?["PartnerCode"] == _partnerCode
                && (string?)body["AuthRequest"]?["AuthToken"] == _authToken)
                answer = operation(body);
        }

        // Whatever the API cannot honour, it answers with its own error flag, not an HTTP status.
        answer ??= new JsonObject { ["AuthResponse"] = new JsonObject { ["isError"] = true } };
        // Every failure, including wrong credentials, gets the same bare error flag with no
        // message text. TheSSLStore's API, by contrast, also lists error messages in its
        // AuthResponse.
        return new HttpResponseMessage(HttpStatusCode.OK)
        {
            RequestMessage = request,
            Content = new StringContent(answer.ToJsonString(), Encoding.UTF8, "application/json"),
        };
    }

    private JsonNode Products(JsonObject body) =>
        new JsonArray(_catalog.Where(product => (int)product!["ProductType"]! == (int?)body["ProductType"])
            .Select(product => product!.DeepClone()).ToArray());

    private JsonNode? NewOrder(JsonObject body)
    {
        var product = _catalog.FirstOrDefault(product => (string?)product!["ProductCode"] == (string?)body["ProductCode"]);
        var months = (int?)body["ValidityPeriod"];
        var related = (string?)body["RelatedTheSSLStoreOrderID"];
        if (product is null
            || !product["PricingInfo"]!.AsArray().Any(price => (int)price!["NumberOfMonths"]! == months)
            || ((bool?)body["isRenewalOrder"] == true && _orders.All(order => order.Id != related))
            || string.IsNullOrWhiteSpace((string?)body["DomainName"])
            || Csr(body) is not { } csr)
            return null;

        var order = new Order
        {
            Id = (++_lastOrderId).ToString(),
            CustomId = (string?)body["CustomOrderID"],
            Months = months!.Value,
            CommonName = (string)body["DomainName"]!,
            DnsNames = (string?)body["DNSNames"] ?? string.Empty,
            Status = Pending,
        };
        if (!Recipe(order, body, (string?)body["ApproverEmail"]))
            return null;

        if ((int)product["ProductType"]! == DomainValidated)
            Issue(order, csr);
        _orders.Add(order);
        return ToJson(order);
    }

    private JsonNode? Download(JsonObject body)
    {
        if (Find(body) is not { Status: Issued } order)
            return null;

        return new JsonObject
        {
            ["Certificates"] = new JsonArray(
                new JsonObject { ["FileName"] = "certificate.crt", ["FileContent"] = order.LeafPem },
                new JsonObject
                {
                    ["FileName"] = "ca-bundle.crt",
                    ["FileContent"] = _intermediate.ExportCertificatePem() + "\n" + _root.ExportCertificatePem(),
                }),
        };
    }

    private JsonNode? Reissue(JsonObject body)
    {
        if (Find(body) is not { Status: Issued } order || Csr(body) is not { } csr)
            return null;

        var names = body["DNSNames"]?.AsArray().Select(name => (string?)name).OfType<string>() ?? [];
        order.DnsNames = string.Join(',', names);
        if (!Recipe(order, body, (string?)body["ReissueEmail"]))
            return null;

        Issue(order, csr);
        return ToJson(order);
    }

    private JsonNode? RequestRefund(JsonObject body)
    {
        if (Find(body) is not { } order || order.Status is Refunded or Revoked)
            return null;

        order.RefundId = "R" + ++_lastRefundId;
        order.Status = Refunded;
        return ToJson(order);
    }

    private JsonNode? RefundStatus(JsonObject body)
    {
        var refundId = (string?)body["RefundRequestID"];
        return Find(body) is { RefundId: { } id } order && (refundId is null || refundId == id) ? ToJson(order) : null;
    }

    private JsonNode? Revoke(JsonObject body)
    {
        if (Find(body) is not { Status: Issued } order)
            return null;

        order.Status = Revoked;
        return ToJson(order);
    }

    /// <summary>The order named by its id, else by its custom order id (the newest of those).</summary>
    private Order? Find(JsonObject body)
    {
        var id = (string?)body["TheSSLStoreOrderID"];
        var customId = (string?)body["CustomOrderID"];
        return _orders.LastOrDefault(order => id is not null ? order.Id == id : customId is not null && order.CustomId == customId);
    }

    /// <summary>The CSR of the request, with the signing hash of this CA, or null when it does not parse.</summary>
    private static CertificateRequest? Csr(JsonObject body)
    {
        try
        {
            return CertificateRequest.LoadSigningRequestPem((string?)body["CSR"] ?? string.Empty, HashAlgorithmName.SHA256);
        }
        catch (Exception exception) when (exception is CryptographicException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Sets the validation recipe the request's indicators ask for; false when it asks for none.</summary>
    private static bool Recipe(Order order, JsonObject body, string? approverEmail)
    {
        var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        var file = (bool?)body["FileAuthDVIndicator"] == true;
        var cname = !file && (bool?)body["CNAMEAuthDVIndicator"] == true;
        order.AuthFileName = file ? token[..16].ToUpperInvariant() + ".txt" : null;
        order.AuthFileContent = file ? token + "\nsandbox stand-in" : null;
        order.CnameHost = cname ? "_" + token[..16] + "." + order.CommonName.TrimStart('*', '.') : null;
        order.CnameTarget = cname ? token[16..] + ".dcv.sandbox.invalid" : null;
        order.ApproverEmail = file || cname ? null : approverEmail;
        return file || cname || !string.IsNullOrWhiteSpace(approverEmail);
    }

    /// <summary>Signs the CSR for the order's names under the issuing CA.</summary>
    private void Issue(Order order, CertificateRequest csr)
    {
        var names = new SubjectAlternativeNameBuilder();
        foreach (var name in order.DnsNames.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                     .Prepend(order.CommonName).Distinct(StringComparer.OrdinalIgnoreCase))
            names.AddDnsName(name);
        csr.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        csr.CertificateExtensions.Add(names.Build());

        var now = DateTimeOffset.UtcNow;
        using var leaf = csr.Create(_intermediate.SubjectName, X509SignatureGenerator.CreateForECDsa(_intermediate.GetECDsaPrivateKey()!),
            now.AddMinutes(-5), now.AddMonths(order.Months), Serial());
        order.LeafPem = leaf.ExportCertificatePem();
        order.Status = Issued;
    }

    private static JsonObject ToJson(Order order) => new()
    {
        ["TheSSLStoreOrderID"] = order.Id,
        ["CustomOrderID"] = order.CustomId,
        ["OrderStatus"] = new JsonObject { ["MajorStatus"] = order.Status },
        ["CommonName"] = order.CommonName,
        ["DNSNames"] = order.DnsNames,
        ["ApproverEmail"] = order.ApproverEmail,
        ["AuthFileName"] = order.AuthFileName,
        ["AuthFileContent"] = order.AuthFileContent,
        ["CNAMEAuthName"] = order.CnameHost,
        ["CNAMEAuthValue"] = order.CnameTarget,
        ["RefundRequestID"] = order.RefundId,
        ["isRefundApproved"] = order.RefundId is not null,
    };

    private static CertificateRequest Authority(string subject, ECDsa? key = null)
    {
        var request = new CertificateRequest(subject, key ?? ECDsa.Create(ECCurve.NamedCurves.nistP256), HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        return request;
    }

    /// <summary>A positive random serial number.</summary>
    private static byte[] Serial()
    {
        var serial = RandomNumberGenerator.GetBytes(16);
        serial[0] = (byte)(serial[0] % 0x7F + 1);
        return serial;
    }

    private sealed class Order
    {
        public required string Id { get; init; }
        public required string? CustomId { get; init; }
        public required int Months { get; init; }
        public required string CommonName { get; init; }
        public required string DnsNames { get; set; }
        public required string Status { get; set; }
        public string? ApproverEmail { get; set; }
        public string? AuthFileName { get; set; }
        public string? AuthFileContent { get; set; }
        public string? CnameHost { get; set; }
        public string? CnameTarget { get; set; }
        public string? LeafPem { get; set; }
        public string? RefundId { get; set; }
    }
}

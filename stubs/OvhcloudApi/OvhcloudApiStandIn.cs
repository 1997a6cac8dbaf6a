// Stand-in for the OVHcloud API: an HttpMessageHandler, with no network, that keeps one account and its
// instances in memory, seeded from a JSON data file. It answers only the v1.0 paths the plugin calls.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace OvhcloudApi;

/// <summary>
/// Answers the plugin's OVHcloud calls from one account held in memory. Every call but the clock
/// must carry the account's keys and a valid signature. An instance's state moves on by reads, so
/// nothing sleeps: a change shows its changing status on one read of the instance, and the next
/// read shows the result.
/// </summary>
public sealed class OvhcloudApiStandIn : HttpMessageHandler
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly Account _account;
    private readonly Lock _gate = new();
    private int _created;

    /// <summary>Reads the account from the data file.</summary>
    public OvhcloudApiStandIn(string dataFile)
    {
        _account = JsonSerializer.Deserialize<Account>(File.ReadAllText(dataFile), Json)
            ?? throw new InvalidDataException("The data file holds no account.");
    }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
        Task.FromResult(Send(request, ct));

    protected override HttpResponseMessage Send(HttpRequestMessage request, CancellationToken ct)
    {
        var body = request.Content is null ? "" : new StreamReader(request.Content.ReadAsStream(ct)).ReadToEnd();
        (HttpStatusCode status, string text) answer;
        lock (_gate)
        {
            answer = Answer(request, body);
        }

        return new HttpResponseMessage(answer.status)
        {
            Content = new StringContent(answer.text, Encoding.UTF8, "application/json"),
            RequestMessage = request,
        };
    }

    private (HttpStatusCode, string) Answer(HttpRequestMessage request, string body)
    {
        var uri = request.RequestUri!;
        var path = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(Uri.UnescapeDataString).ToArray();
        var method = request.Method.Method;
        if (method == "GET" && path is ["1.0", "auth", "time"])
        {
            return (HttpStatusCode.OK, DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString());
        }

        if (!IsSigned(request, body))
        {
            return Error(HttpStatusCode.Forbidden, "Client::Forbidden", "Invalid application key, consumer key or signature");
        }

        if (path is not ["1.0", "cloud", "project", var project, ..] || project != _account.ProjectId)
        {
            return NotFound("This service does not exist");
        }

        var query = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(pair => pair.Split('=', 2))
            .ToDictionary(pair => Uri.UnescapeDataString(pair[0]), pair => Uri.UnescapeDataString(pair.ElementAtOrDefault(1) ?? ""));
        bool Matches(string value, string key) => !query.TryGetValue(key, out var wanted) || wanted == value;

        return (method, path[4..]) switch
        {
            ("GET", ["instance"]) => List(_account.Instances.Where(i => Matches(i.Region, "region")).ToList()),
            ("POST", ["instance"]) => Create(body),
            ("GET", ["instance", var id]) => Find(id) is { } instance ? (HttpStatusCode.OK, Show(instance)) : NotFound("Instance not found"),
            ("DELETE", ["instance", var id]) => Change(id, "DELETING", instance => _account.Instances.Remove(instance)),
            ("POST", ["instance", var id, var action]) => Act(id, action, body),
            ("GET", ["flavor"]) => Ok(_account.Flavors.Where(f => Matches(f.Region, "region"))),
            ("GET", ["flavor", var id]) => _account.Flavors.FirstOrDefault(f => f.Id == id) is { } flavor ? Ok(flavor) : NotFound("Flavor not found"),
            ("GET", ["image"]) => Ok(_account.Images.Where(i => Matches(i.OsType, "osType") && Matches(i.Region, "region"))),
            ("GET", ["image", var id]) => _account.Images.FirstOrDefault(i => i.Id == id) is { } image ? Ok(image) : NotFound("Image not found"),
            _ => NotFound("No such call"),
        };
    }

    /// <summary>Checks the keys and the signature by the rule the platform admits a request by.</summary>
    private bool IsSigned(HttpRequestMessage request, string body)
    {
        string? Header(string name) => request.Headers.TryGetValues(name, out var values) ? values.FirstOrDefault() : null;
        var timestamp = Header("X-Ovh-Timestamp");
        if (Header("X-Ovh-Application") != _account.ApplicationKey || Header("X-Ovh-Consumer") != _account.ConsumerKey
            || timestamp is null)
        {
            return false;
        }

        var target = string.Join('+', _account.ApplicationSecret, _account.ConsumerKey, request.Method.Method,
            request.RequestUri!.AbsoluteUri, body, timestamp);
        return Header("X-Ovh-Signature") == "$1$" + Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(target)));
    }

    private (HttpStatusCode, string) Create(string body)
    {
        var order = JsonSerializer.Deserialize<Order>(body, Json);
        if (order is not { Name: { } name, Region: { } region, FlavorId: { } flavorId, ImageId: { } imageId })
        {
            return Error(HttpStatusCode.BadRequest, "Client::BadRequest", "name, region, flavorId and imageId are required");
        }

        if (!_account.Flavors.Any(f => f.Id == flavorId && f.Region == region))
        {
            return NotFound("Flavor not found in the region");
        }

        if (!_account.Images.Any(i => i.Id == imageId && i.Region == region))
        {
            return NotFound("Image not found in the region");
        }

        // An order without a Base64 cloud-config userData is refused here, while OVHcloud itself
        // takes userData as optional.
        if (!IsCloudConfig(order.UserData))
        {
            return Error(HttpStatusCode.BadRequest, "Client::BadRequest", "userData must be a Base64 cloud-config");
        }

        var n = ++_created;
        var instance = new Instance
        {
            Id = Guid.NewGuid().ToString(), Name = name, Status = "BUILD", Region = region, FlavorId = flavorId, ImageId = imageId,
        };
        instance.Next = built =>
        {
            built.Status = "ACTIVE";
            built.IpAddresses =
            [
                new IpAddress { Ip = $"198.51.100.{n % 256}", Type = "private", Version = 4 },
                new IpAddress { Ip = $"203.0.113.{n % 256}", Type = "public", Version = 4 },
                new IpAddress { Ip = $"2001:db8::{n:x}", Type = "public", Version = 6 },
            ];
        };
        _account.Instances.Add(instance);
        return (HttpStatusCode.OK, JsonSerializer.Serialize(instance, Json));
    }

    private static bool IsCloudConfig(string? userData)
    {
        var buffer = new byte[userData?.Length ?? 0];
        return Convert.TryFromBase64String(userData ?? "", buffer, out var length)
            && Encoding.UTF8.GetString(buffer, 0, length).StartsWith("#cloud-config", StringComparison.Ordinal);
    }

    private (HttpStatusCode, string) Act(string id, string action, string body)
    {
        using var order = JsonDocument.Parse(body.Length == 0 ? "{}" : body);
        string? Field(string name) => order.RootElement.TryGetProperty(name, out var value) ? value.GetString() : null;
        switch (action)
        {
            case "start":
                return Change(id, null, instance => instance.Status = "ACTIVE");
            case "stop":
                return Change(id, null, instance => instance.Status = "SHUTOFF");
            case "reboot" when Field("type") is "soft" or "hard":
                return Change(id, "REBOOT", instance => instance.Status = "ACTIVE");
            case "reinstall" when Find(id) is { } instance:
                var image = _account.Images.FirstOrDefault(i => i.Id == Field("imageId") && i.Region == instance.Region);
                return image is null
                    ? NotFound("Image not found in the region")
                    : Change(id, "REBUILD", rebuilt => (rebuilt.Status, rebuilt.ImageId) = ("ACTIVE", image.Id));
            case "resize" when Find(id) is { } instance:
                var flavor = _account.Flavors.FirstOrDefault(f => f.Id == Field("flavorId") && f.Region == instance.Region);
                if (flavor is null)
                {
                    return NotFound("Flavor not found in the region");
                }

                instance.FlavorId = flavor.Id;
                return Change(id, "RESIZE", resized => resized.Status = "ACTIVE");
            case "vnc" when Find(id) is not null:
                return Ok(new { type = "novnc", url = $"https://console.stand-in.invalid/vnc_auto.html?token={Guid.NewGuid():N}" });
            case "reboot":
                return Error(HttpStatusCode.BadRequest, "Client::BadRequest", "type must be soft or hard");
            default:
                return NotFound("Instance not found");
        }
    }

    /// <summary>Shows <paramref name="shown"/> (or the status it has) on the next read, then the result.</summary>
    private (HttpStatusCode, string) Change(string id, string? shown, Action<Instance> result)
    {
        if (Find(id) is not { } instance)
        {
            return NotFound("Instance not found");
        }

        instance.Status = shown ?? instance.Status;
        instance.Next = result;
        return (HttpStatusCode.OK, "null");
    }

    private Instance? Find(string id) => _account.Instances.FirstOrDefault(i => i.Id == id);

    /// <summary>One read of an instance: its state now, after which a pending change takes effect.</summary>
    private static string Show(Instance instance)
    {
        var text = JsonSerializer.Serialize(instance, Json);
        var next = instance.Next;
        instance.Next = null;
        next?.Invoke(instance);
        return text;
    }

    private static (HttpStatusCode, string) List(List<Instance> instances) =>
        (HttpStatusCode.OK, "[" + string.Join(",", instances.Select(Show)) + "]");

    private static (HttpStatusCode, string) Ok(object value) => (HttpStatusCode.OK, JsonSerializer.Serialize(value, Json));

    private static (HttpStatusCode, string) NotFound(string message) =>
        Error(HttpStatusCode.NotFound, "Client::NotFound", message);

    private static (HttpStatusCode, string) Error(HttpStatusCode status, string errorClass, string message) =>
        (status, JsonSerializer.Serialize(new { @class = errorClass, message }, Json));

    private sealed class Account
    {
        public string ApplicationKey { get; set; } = "";
        public string ApplicationSecret { get; set; } = "";
        public string ConsumerKey { get; set; } = "";
        public string ProjectId { get; set; } = "";
        public List<Flavor> Flavors { get; set; } = [];
        public List<Image> Images { get; set; } = [];
        public List<Instance> Instances { get; set; } = [];
    }

    private sealed record Flavor(string Id, string Name, string Region, string OsType, int Vcpus, long Ram, long Disk, bool Available, long Quota);

    private sealed record Image(string Id, string Name, string Region, string OsType, string Status);

    private sealed record Order(string? Name, string? Region, string? FlavorId, string? ImageId, string? UserData);

    private sealed class Instance
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Status { get; set; } = "";
        public string Region { get; set; } = "";
        public string FlavorId { get; set; } = "";
        public string ImageId { get; set; } = "";
        public List<IpAddress> IpAddresses { get; set; } = [];
        public long CurrentMonthOutgoingTraffic { get; set; }

        /// <summary>The change that takes effect after the next read.</summary>
        [JsonIgnore]
        public Action<Instance>? Next { get; set; }
    }

    private sealed class IpAddress
    {
        public string Ip { get; set; } = "";
        public string Type { get; set; } = "";
        public int Version { get; set; }
    }
}

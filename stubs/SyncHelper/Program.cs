// Stand-in for the sync helper program: JSON-line requests on its input, replies and status lines
// on its output. It fetches <origin>/tasks.json with the code as a bearer token, and in the widget
// folder (its argument) writes snapshot.json, applies toggles.json and remembers its connection.
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;

var folder = args[0];
Directory.CreateDirectory(folder);
var remembered = Path.Combine(folder, "helper.json");
var json = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
var web = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
var gate = new object();
string? origin = null, code = null, error = null, locale = "en";
bool busy = false;
long lastSuccessAt = 0;
Item[] tasks = [];
// Toggles applied to the tasks, by task id, and the ones seen already (id@until).
var overrides = new Dictionary<string, bool>();
var applied = new HashSet<string>();

if (File.Exists(remembered))
{
    var saved = JsonNode.Parse(File.ReadAllText(remembered))!;
    (origin, code) = ((string?)saved["origin"], (string?)saved["code"]);
    Sync();
}
Status();
using var toggles = new Timer(_ => ApplyToggles(), null, 250, 250);

while (Console.ReadLine() is { } line)
{
    JsonNode? request;
    try { request = JsonNode.Parse(line.TrimStart('\uFEFF')); }
    catch (JsonException) { continue; }
    var parameters = request?["params"];
    var failure = (string?)request?["method"] switch
    {
        "connect" => Connect((string?)parameters?["origin"], (string?)parameters?["code"]),
        "disconnect" => Disconnect(),
        "sync" => Sync(),
        "locale" => Locale((string?)parameters?["locale"]),
        var other => $"Unknown method {other}.",
    };
    var reply = new JsonObject { ["id"] = request?["id"]?.DeepClone() };
    if (failure is not null) reply["error"] = failure;
    Emit(reply);
}
return 0;

string? Connect(string? to, string? with)
{
    string? failure = !Uri.TryCreate(to, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https")
        ? "The workspace address must be an http or https address."
        : string.IsNullOrWhiteSpace(with) ? "The access code is missing." : null;
    Item[] fetched = [];
    if (failure is null)
    {
        try { fetched = Fetch(to!, with!); }
        catch (Exception problem) when (problem is HttpRequestException or TaskCanceledException or JsonException) { failure = $"{to} did not answer: {problem.Message}"; }
    }
    lock (gate)
    {
        error = failure;
        if (failure is null)
        {
            (origin, code, tasks, lastSuccessAt) = (to, with, fetched, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            File.WriteAllText(remembered, JsonSerializer.Serialize(new { origin, code }));
            WriteSnapshot();
        }
        Status();
        return failure;
    }
}

string? Disconnect()
{
    lock (gate)
    {
        (origin, code, error, tasks, lastSuccessAt) = (null, null, null, [], 0);
        overrides.Clear();
        File.Delete(remembered);
        WriteSnapshot();
        Status();
        return null;
    }
}

string? Sync()
{
    if (origin is null) return "Not connected.";
    lock (gate)
    {
        busy = true;
        Status();
    }
    try
    {
        var fetched = Fetch(origin, code!);
        lock (gate) (tasks, error, lastSuccessAt) = (fetched, null, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }
    catch (Exception problem) when (problem is HttpRequestException or TaskCanceledException or JsonException)
    {
        lock (gate) error = $"{origin} did not answer: {problem.Message}";
    }
    lock (gate)
    {
        busy = false;
        WriteSnapshot();
        Status();
        return error;
    }
}

string? Locale(string? value)
{
    locale = value ?? locale;
    return null;
}

Item[] Fetch(string from, string with)
{
    using var request = new HttpRequestMessage(HttpMethod.Get, from.TrimEnd('/') + "/tasks.json");
    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", with);
    using var response = web.SendAsync(request).GetAwaiter().GetResult().EnsureSuccessStatusCode();
    return JsonSerializer.Deserialize<Item[]>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult(), json) ?? [];
}

void ApplyToggles()
{
    Dictionary<string, Toggled> asked;
    try { asked = JsonSerializer.Deserialize<Dictionary<string, Toggled>>(File.ReadAllText(Path.Combine(folder, "toggles.json")), json) ?? []; }
    catch (Exception problem) when (problem is IOException or JsonException) { return; }
    lock (gate)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var fresh = asked.Where(t => t.Value.Until > now && applied.Add($"{t.Key}@{t.Value.Until}")).ToList();
        if (fresh.Count == 0) return;
        foreach (var toggle in fresh) overrides[toggle.Key] = toggle.Value.Completed;
        WriteSnapshot();
        Status();
    }
}

Item[] Current() => tasks.Select(t => overrides.TryGetValue(t.Id, out var completed) ? t with { Completed = completed } : t).ToArray();

void WriteSnapshot()
{
    var file = Path.Combine(folder, "snapshot.json");
    File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(new { authenticated = origin is not null, origin, tasks = Current() }, json));
    if (File.Exists(file)) File.Replace(file + ".tmp", file, null);
    else File.Move(file + ".tmp", file);
}

void Status() => Emit(new JsonObject
{
    ["status"] = JsonSerializer.SerializeToNode(new { authenticated = origin is not null, busy, error, tasks = Current().Count(t => !t.Completed), origin, lastSuccessAt }),
});

void Emit(JsonObject message)
{
    lock (gate) Console.Out.WriteLine(message.ToJsonString());
}

record Item(string Id, string Title, bool Completed);

record Toggled(bool Completed, long Until);

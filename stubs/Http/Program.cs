// Stand-in for the three HTTP servers the service calls and that can't be had here: the central
// server (CentralServerURL), the rule API (DatamanURL) and the company portal (V9PortalURL).
// It answers only the calls the service makes, from the jobs file named by JobsFile (read on each
// call) and what it has received (kept in memory). Every request is appended as one JSON line
// {method, path, query, body} to the file named by RequestLog.
using System.Text.Encodings.Web;
using System.Text.Json;

var app = WebApplication.CreateBuilder(args).Build();
string jobsFile = app.Configuration["JobsFile"] ?? throw new InvalidOperationException("JobsFile is not set");
string requestLog = app.Configuration["RequestLog"] ?? throw new InvalidOperationException("RequestLog is not set");
var logOptions = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

var gate = new object();    // guards the state below
var logGate = new object(); // guards the request log
var reported = new Dictionary<long, (string Status, int? RetryCount, string? LastError)>();
var companyRequests = new Dictionary<string, string>(); // CompanyRequestId -> status
var rules = new List<JsonElement>();
long nextCompanyId = 1001;

// Log every request, known path or not, and keep its raw body for the handlers.
app.Use(async (ctx, next) =>
{
    string body = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
    ctx.Items["body"] = body;
    string line = JsonSerializer.Serialize(new
    {
        method = ctx.Request.Method,
        path = ctx.Request.Path.Value,
        query = ctx.Request.QueryString.Value ?? "",
        body
    }, logOptions);
    lock (logGate) File.AppendAllText(requestLog, line + "\n");
    await next();
});

// Central server: job configuration.
app.MapGet("/DataManagerExternal/GetPendingJobs", (HttpContext ctx) =>
{
    string? guid = ctx.Request.Query["serverGuid"];
    if (string.IsNullOrEmpty(guid)) return Status(400, "serverGuid is missing");
    JsonElement[] jobs;
    try { jobs = ReadJobs(); }
    catch (Exception e) { return Results.Json(new { status = 500, error = $"cannot read {jobsFile}: {e.Message}" }, statusCode: 500); }
    lock (gate)
    {
        var data = jobs.Where(j => string.Equals(Str(j, "ServerGuid"), guid, StringComparison.OrdinalIgnoreCase)
                                   && !(Long(Prop(j, "Id")) is long id && reported.ContainsKey(id)))
                       .ToArray();
        return Results.Json(new { status = 200, data });
    }
});

app.MapPost("/DataManagerExternal/UpdateJobStatus", (HttpContext ctx) =>
{
    var body = Parse(ctx);
    if (body is not { ValueKind: JsonValueKind.Array } || body.Value.GetArrayLength() == 0)
        return Status(400, "body must be a non-empty JSON array of job statuses");
    var updates = new List<(long Id, string Status, int? RetryCount, string? LastError)>();
    foreach (var item in body.Value.EnumerateArray())
    {
        long? id = item.ValueKind == JsonValueKind.Object ? Long(Prop(item, "Id")) : null;
        string? status = item.ValueKind == JsonValueKind.Object ? Str(item, "Status") : null;
        if (id == null || string.IsNullOrEmpty(status)) return Status(400, "each entry needs a numeric Id and a Status");
        var retry = Prop(item, "RetryCount");
        updates.Add((id.Value, status, retry is { ValueKind: JsonValueKind.Number } r ? r.GetInt32() : null, Str(item, "LastError")));
    }
    HashSet<long> known;
    try { known = ReadJobs().Select(j => Long(Prop(j, "Id"))).OfType<long>().ToHashSet(); }
    catch (Exception e) { return Results.Json(new { status = 500, error = $"cannot read {jobsFile}: {e.Message}" }, statusCode: 500); }
    var unknown = updates.Where(u => !known.Contains(u.Id)).Select(u => u.Id).ToList();
    if (unknown.Count > 0) return Status(404, "unknown job id " + string.Join(", ", unknown));
    lock (gate)
        foreach (var u in updates) reported[u.Id] = (u.Status, u.RetryCount, u.LastError);
    return Status(200);
});

// Central server: queue syncs. 200 for a JSON array of objects, 400 otherwise.
foreach (var name in new[] { "SyncCompanyInfo", "SyncBranchInfo", "SyncConnectedSensorAsync", "SyncDeviceActivationAsync" })
    app.MapPost("/DataManagerExternal/" + name, (HttpContext ctx) =>
    {
        if (string.IsNullOrEmpty(ctx.Request.Query["ServerGuid"])) return Results.Json(new { status = 400, error = "ServerGuid is missing" }, statusCode: 400);
        var body = Parse(ctx);
        bool ok = body is { ValueKind: JsonValueKind.Array } a && a.GetArrayLength() > 0
                  && a.EnumerateArray().All(e => e.ValueKind == JsonValueKind.Object);
        return ok ? Results.Json(new { status = 200 })
                  : Results.Json(new { status = 400, error = "body must be a non-empty JSON array of objects" }, statusCode: 400);
    });

app.MapPost("/DataManagerExternal/SyncClientConfiguration", (HttpContext ctx) =>
{
    if (string.IsNullOrEmpty(ctx.Request.Query["serverGuid"]) || string.IsNullOrEmpty(ctx.Request.Query["jobType"]))
        return Status(400, "serverGuid and jobType are required");
    var body = Parse(ctx);
    return body is { ValueKind: JsonValueKind.Array } a && a.GetArrayLength() > 0
        ? Status(200)
        : Status(400, "body must be a non-empty JSON array");
});

app.MapPost("/api/SuperbugVersioning/SyncAllServerSuperbugVersion", (HttpContext ctx) =>
{
    var body = Parse(ctx);
    bool ok = body is { ValueKind: JsonValueKind.Object } o && Given(Prop(o, "ServerGuid")) && Given(Prop(o, "CurrentVersionId"));
    return ok ? Results.Json(new { status = 200 })
              : Results.Json(new { status = 400, error = "ServerGuid and CurrentVersionId are required" }, statusCode: 400);
});

// Company portal and central server: company creation.
app.MapPost("/AccountInfo/StartV9CompanyV2", (HttpContext ctx) =>
{
    var body = Parse(ctx);
    if (body is not { ValueKind: JsonValueKind.Object } o
        || string.IsNullOrEmpty(Str(o, "RequestFinancialEntityName")) || string.IsNullOrEmpty(Str(o, "UserEmailAddress")))
        return Results.Text("RequestFinancialEntityName and UserEmailAddress are required", statusCode: 400);
    string? requestId = Key(Prop(o, "CompanyRequestId"));
    lock (gate)
    {
        long companyId = nextCompanyId++;
        if (requestId != null) companyRequests[requestId] = "PendingActivation";
        return Results.Text(companyId.ToString(), "application/json");
    }
});

app.MapGet("/AccountInfo/GetCompanyCreationStatus", (HttpContext ctx) =>
{
    string id = ctx.Request.Query["CompanyRequestId"].ToString();
    lock (gate)
        return Results.Json(companyRequests.TryGetValue(id, out var status) ? status : "NotFound");
});

// Rule API.
app.MapPost("/api/v2/RuleEngine/Rule", (HttpContext ctx) =>
{
    var body = Parse(ctx);
    if (body is not { ValueKind: JsonValueKind.Object } rule)
        return Results.Json(new { status = 400, error = "body must be a JSON object" }, statusCode: 400);
    lock (gate)
    {
        rules.Add(rule);
        return Results.Json(new { status = 200, ruleCount = rules.Count });
    }
});

app.Run();

JsonElement[] ReadJobs()
{
    using var doc = JsonDocument.Parse(File.ReadAllText(jobsFile));
    return doc.RootElement.EnumerateArray().Select(e => e.Clone()).ToArray();
}

static JsonElement? Parse(HttpContext ctx)
{
    try { using var doc = JsonDocument.Parse((string)ctx.Items["body"]!); return doc.RootElement.Clone(); }
    catch (JsonException) { return null; }
}

static JsonElement? Prop(JsonElement obj, string name)
{
    if (obj.ValueKind != JsonValueKind.Object) return null;
    foreach (var p in obj.EnumerateObject())
        if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) return p.Value;
    return null;
}

static string? Str(JsonElement obj, string name) =>
    Prop(obj, name) is { ValueKind: JsonValueKind.String } v ? v.GetString() : null;

static long? Long(JsonElement? v) => v switch
{
    { ValueKind: JsonValueKind.Number } n when n.TryGetInt64(out var l) => l,
    { ValueKind: JsonValueKind.String } s when long.TryParse(s.GetString(), out var l) => l,
    _ => null
};

// A request id as text, whether sent as a string or a number.
static string? Key(JsonElement? v) => v switch
{
    { ValueKind: JsonValueKind.String } s => s.GetString(),
    { ValueKind: JsonValueKind.Number } n => n.GetRawText(),
    _ => null
};

static bool Given(JsonElement? v) => v switch
{
    { ValueKind: JsonValueKind.String } s => !string.IsNullOrEmpty(s.GetString()),
    { ValueKind: JsonValueKind.Number } => true,
    _ => false
};

// Answers in the central server's style: HTTP 200, the outcome in the body's status field.
static IResult Status(int status, string? error = null) =>
    error == null ? Results.Json(new { status }) : Results.Json(new { status, error });

// Stand-in for the app's Supabase project, not Supabase itself: a small REST server that answers
// the paths and RPCs that AuthService and CloudSyncService call, keeping the uploaded rows in memory
// and computing the account totals from them. It is also the licence server, and it refuses every
// licence. It serves the update-check file (latest.json beside this file) too.
// Run: dotnet run --project stubs/Supabase -- --urls http://127.0.0.1:54321
using System.Text.Json.Nodes;

var app = WebApplication.CreateBuilder(args).Build();

// Upserted tables, keyed by their on_conflict columns.
var tables = new Dictionary<string, List<JsonObject>>
{
    ["device_day_counts"] = [],
    ["device_hour_counts"] = [],
    ["device_app_hour_counts"] = [],
    ["device_app_registry"] = [],
    ["devices"] = [],
};

string Text(JsonNode? node) => node?.ToString() ?? "";
long Number(JsonNode? node) => node?.GetValue<long>() ?? 0;

List<JsonObject> Rows(string table, string email)
{
    lock (tables) return tables[table].Where(r => Text(r["customer_email"]) == email).ToList();
}

// Days from p_today back over p_days days, today included.
HashSet<string> LastDays(JsonObject args)
{
    var today = DateOnly.Parse(Text(args["p_today"]));
    return Enumerable.Range(0, (int)Number(args["p_days"])).Select(i => today.AddDays(-i).ToString("yyyy-MM-dd")).ToHashSet();
}

string AppName(string email, string bundleId) =>
    Text(Rows("device_app_registry", email).FirstOrDefault(r => Text(r["bundle_id"]) == bundleId)?["app_name"]) is { Length: > 0 } name ? name : bundleId;

// ── Licences ──

// No licence is ever found, so every sign-in and every licence re-check is refused.
app.MapGet("/rest/v1/licenses", () => Results.Json(Array.Empty<object>()));

// ── Tables ──

app.MapGet("/rest/v1/device_day_counts", (HttpRequest request) =>
{
    var filters = request.Query.Where(q => q.Value.ToString().StartsWith("eq.")).ToList();
    var columns = request.Query["select"].ToString().Split(',');
    lock (tables)
    {
        return Results.Json(tables["device_day_counts"]
            .Where(r => filters.All(f => Text(r[f.Key]) == f.Value.ToString()[3..]))
            .Select(r => new JsonObject(columns.Select(c => KeyValuePair.Create(c, r[c]?.DeepClone()))))
            .ToList());
    }
});

app.MapPost("/rest/v1/{table}", async (string table, HttpRequest request) =>
{
    if (!tables.TryGetValue(table, out var rows)) return Results.NotFound();
    var keys = request.Query["on_conflict"].ToString().Split(',');
    var body = await JsonNode.ParseAsync(request.Body);
    var items = body is JsonArray array ? array.Select(i => i!.AsObject()).ToList() : [body!.AsObject()];
    lock (tables)
    {
        foreach (var item in items)
        {
            rows.RemoveAll(r => keys.All(k => Text(r[k]) == Text(item[k])));
            rows.Add(item.DeepClone().AsObject());
        }
    }
    return Results.Created();
});

// ── RPCs ──

app.MapPost("/rest/v1/rpc/{name}", async (string name, HttpRequest request) =>
{
    var args = (await JsonNode.ParseAsync(request.Body))!.AsObject();
    var email = Text(args["p_email"]);
    var day = Text(args["p_day"]);
    switch (name)
    {
        case "get_account_today_total":
            return Results.Text(Rows("device_day_counts", email).Where(r => Text(r["day"]) == day).Sum(r => Number(r["count"])).ToString(), "application/json");
        case "get_account_daily_totals":
            var days = LastDays(args);
            return Results.Json(Rows("device_day_counts", email).Where(r => days.Contains(Text(r["day"])))
                .GroupBy(r => Text(r["day"])).OrderBy(g => g.Key)
                .Select(g => new { day = g.Key, total_count = g.Sum(r => Number(r["count"])) }));
        case "get_account_hourly_totals":
            return Results.Json(Rows("device_hour_counts", email).Where(r => Text(r["day"]) == day)
                .GroupBy(r => Number(r["hour"])).OrderBy(g => g.Key)
                .Select(g => new { hour = g.Key, total_count = g.Sum(r => Number(r["count"])) }));
        case "get_account_app_hourly_totals":
            return Results.Json(Rows("device_app_hour_counts", email).Where(r => Text(r["day"]) == day)
                .GroupBy(r => (Hour: Number(r["hour"]), BundleId: Text(r["bundle_id"]))).OrderBy(g => g.Key)
                .Select(g => new { hour = g.Key.Hour, bundle_id = g.Key.BundleId, app_name = AppName(email, g.Key.BundleId), total_count = g.Sum(r => Number(r["count"])) }));
        case "get_account_app_daily_totals":
            var appDays = LastDays(args);
            return Results.Json(Rows("device_app_hour_counts", email).Where(r => appDays.Contains(Text(r["day"])))
                .GroupBy(r => (Day: Text(r["day"]), BundleId: Text(r["bundle_id"]))).OrderBy(g => g.Key)
                .Select(g => new { day = g.Key.Day, bundle_id = g.Key.BundleId, app_name = AppName(email, g.Key.BundleId), total_count = g.Sum(r => Number(r["count"])) }));
        case "get_account_app_registry":
            return Results.Json(Rows("device_app_registry", email)
                .Select(r => new { bundle_id = Text(r["bundle_id"]), app_name = Text(r["app_name"]), is_hidden = r["is_hidden"]?.GetValue<bool>() ?? false }));
        case "get_account_devices":
            return Results.Json(Rows("devices", email)
                .Select(r => new { device_id = Text(r["device_id"]), device_name = Text(r["device_name"]), last_seen_at = Text(r["last_seen_at"]) }));
        default:
            return Results.NotFound();
    }
});

// ── Updates ──

app.MapGet("/storage/v1/object/public/releases/latest.json",
    () => Results.File(Path.Combine(AppContext.BaseDirectory, "latest.json"), "application/json"));

app.Run();

// Stand-in for the update service at https://updates.example/AppControl: serves the four calls
// the library makes from a data folder laid out as <data>/<app>/<stable|beta>/<version>/<files>.
// Start: dotnet UpdateService.dll --data <folder> --urls https://127.0.0.1:443 (plus Kestrel's certificate)
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

// Answers the four /AppControl calls from the --data folder: version lookups take the highest
// parseable version folder of the app's stable or beta channel (beta only for "True") or answer
// "error", while the id counter and report log files share one lock.
var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
string data = Path.GetFullPath(builder.Configuration["data"] ?? throw new ArgumentException("--data <folder> is required"));
var gate = new object();

string Channel(string? appName, string? beta) => Path.Combine(data, appName ?? "", beta == "True" ? "beta" : "stable");

// The highest version folder of the app's channel, or null when the app or channel is unknown.
string? LastVersion(string? appName, string? beta)
{
    var channel = Channel(appName, beta);
    if (string.IsNullOrEmpty(appName) || !Directory.Exists(channel))
        return null;
    return Directory.GetDirectories(channel).Select(Path.GetFileName)
        .Where(name => Version.TryParse(name, out _)).OrderBy(name => Version.Parse(name!)).LastOrDefault();
}

var getData = app.MapGroup("/AppControl/App/GetData.asmx");
getData.MapGet("/getLastVersionBeta", (string? appName, string? beta) => LastVersion(appName, beta) ?? "error");
getData.MapGet("/getListFilesAndSizeAndMD5Beta", (string? appName, string? beta) =>
{
    var version = LastVersion(appName, beta);
    if (version == null)
        return "error";
    return string.Join(";", Directory.GetFiles(Path.Combine(Channel(appName, beta), version)).OrderBy(f => f).Select(file =>
        $"{Path.GetFileName(file)},{version},{new FileInfo(file).Length},{Convert.ToHexStringLower(MD5.HashData(File.ReadAllBytes(file)))}"));
});
getData.MapGet("/getNextComputerId", () =>
{
    lock (gate)
    {
        var counter = Path.Combine(data, "lastComputerId");
        long next = (File.Exists(counter) ? long.Parse(File.ReadAllText(counter)) : 0) + 1;
        File.WriteAllText(counter, next.ToString());
        return next.ToString();
    }
});
app.MapPost("/AppControl/App/SetData.asmx/postReportComputer", async (HttpRequest request) =>
{
    string report;
    try
    {
        var body = await JsonSerializer.DeserializeAsync<JsonElement>(request.Body);
        report = Encoding.UTF8.GetString(Convert.FromBase64String(body.GetProperty("data").GetString()!));
    }
    catch (Exception e) when (e is JsonException or FormatException or KeyNotFoundException or InvalidOperationException)
    {
        return Results.BadRequest();
    }
    // computerId|user|machine|hardware|app|version
    if (report.Split('|').Length != 6)
        return Results.BadRequest();
    lock (gate)
    {
        var reports = Path.Combine(data, "reports.txt");
        File.AppendAllLines(reports, [report]);
        return Results.Text(File.ReadLines(reports).Count().ToString());
    }
});
app.Run();

// Stand-in for two servers that can't be had here, for running the program against this machine:
// - the VirusTotal file lookup, GET /api/v3/files/{hash}, answered from hashes.txt beside it
//   ("<md5> <malicious count>" lines): 200 with data.attributes.last_analysis_stats.malicious, or 404;
// - the activation (licence) server, POST /api/codes/activate, which refuses every code with 404.
var app = WebApplication.Create(args);

var counts = File.ReadLines(Path.Combine(AppContext.BaseDirectory, "hashes.txt"))
    .Where(line => !line.StartsWith('#'))
    .Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
    .Where(parts => parts.Length == 2)
    .ToDictionary(parts => parts[0], parts => int.Parse(parts[1]), StringComparer.OrdinalIgnoreCase);

app.MapGet("/api/v3/files/{hash}", (string hash) =>
    counts.TryGetValue(hash, out var malicious)
        ? Results.Ok(new { data = new { attributes = new { last_analysis_stats = new { malicious } } } })
        : Results.NotFound());

app.MapPost("/api/codes/activate", () => Results.NotFound());

app.Run();

// Stand-in for the program's two backends, the main API (Constants.BaseUrl) and the monitoring API
// (Constants.BaseUrlMonitoringApi), neither of which can be had here. It serves both as shared/API.md
// says, on the --urls it is given, from the users, games, servers and versions in data.json.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

public record Data(string latest_version, Dictionary<string, Installer> wiresock, List<User> users, List<Game> games);
public record Installer(int version_code, string link);
public record User(int id, string email, string password, DateTime created_at, Subscription subscription);
public record Subscription(string subscription_plan, string subscription_type, long start_time, long expiry_time);
public record Game(int id, string display_name, string platform_type, List<Package> packages, string icon, List<Server> servers);
public record Package(string name);
public record Server(int id, string display_name, string icon, string subscription, string config);
public record Login(string email, string password);

public class ApiServer
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = builder.Build();
        var data = JsonSerializer.Deserialize<Data>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")))!;
        var tokens = new ConcurrentDictionary<string, User>();
        var logs = new ConcurrentDictionary<string, JsonObject>();

        User? UserOf(HttpContext context)
        {
            var header = context.Request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ") && tokens.TryGetValue(header[7..], out var user) ? user : null;
        }
        string Icon(HttpRequest request, string name) => $"{request.Scheme}://{request.Host}/icons/{name}";
        IResult Message(string message, int status) => Results.Json(new { message }, statusCode: status);

        app.MapGet("/icons/{name}", (string name) =>
        {
            var path = Path.Combine(AppContext.BaseDirectory, "icons", Path.GetFileName(name));
            return File.Exists(path) ? Results.File(path, "image/png") : Results.NotFound();
        });

        var api = app.MapGroup("/api/v1");
        api.MapPost("/login", (Login login) =>
        {
            var user = data.users.FirstOrDefault(u => u.email.Equals(login.email, StringComparison.OrdinalIgnoreCase) && u.password == login.password);
            if (user == null)
            {
                return Message("wrong email or password", 401);
            }
            var token = Convert.ToHexString(Guid.NewGuid().ToByteArray());
            tokens[token] = user;
            return Results.Json(new { data = token });
        });
        api.MapGet("/version", () => Results.Json(new { data.latest_version }));
        api.MapGet("/wiresock/{type}", (string type) =>
            data.wiresock.TryGetValue(type, out var installer) ? Results.Json(new { data = installer }) : Message("unknown type", 404));

        var user = api.MapGroup("").AddEndpointFilter(async (context, next) =>
            UserOf(context.HttpContext) == null ? Message("unauthorized", 401) : await next(context));
        user.MapGet("/user", (HttpContext context) =>
        {
            var u = UserOf(context)!;
            return Results.Json(new { data = new { u.id, u.email, u.created_at, u.subscription } });
        });
        user.MapGet("/games", (HttpRequest request, string? name) => Results.Json(new
        {
            data = data.games
                .Where(g => string.IsNullOrEmpty(name) || g.display_name.Contains(name, StringComparison.OrdinalIgnoreCase))
                .Select(g => new { g.id, g.display_name, g.platform_type, g.packages, icon_path = Icon(request, g.icon) })
        }));
        user.MapGet("/games/{id:int}/servers", (HttpRequest request, int id) =>
            data.games.FirstOrDefault(g => g.id == id) is { } game
                ? Results.Json(new { data = game.servers.Select(s => new { s.id, s.display_name, icon_path = Icon(request, s.icon) }) })
                : Message("unknown game", 404));
        user.MapGet("/servers/{id:int}/config", (HttpContext context, int id) =>
        {
            var server = data.games.SelectMany(g => g.servers).FirstOrDefault(s => s.id == id);
            if (server == null)
            {
                return Message("unknown server", 404);
            }
            var subscription = UserOf(context)!.subscription;
            var expired = subscription.expiry_time < DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (expired || (server.subscription == "gold" && subscription.subscription_type != "gold"))
            {
                return Message("you dont have requirement subscription", 403);
            }
            return Results.Json(new { data = new { config = Convert.ToBase64String(Encoding.UTF8.GetBytes(server.config)) } });
        });

        var monitoring = app.MapGroup("/api/ConnectionLog");
        monitoring.MapPost("/start", (JsonObject log) =>
        {
            var id = Guid.NewGuid().ToString("N");
            log["start_time"] = DateTime.UtcNow;
            logs[id] = log;
            Console.WriteLine($"connection start {id}: {log.ToJsonString()}");
            return Results.Json(new { data = id });
        });
        monitoring.MapPost("/end/{id}", (string id) =>
        {
            if (!logs.TryGetValue(id, out var log))
            {
                return Message("unknown id", 404);
            }
            log["end_time"] = DateTime.UtcNow;
            Console.WriteLine($"connection end {id}: {log.ToJsonString()}");
            return Results.Ok();
        });
        return app;
    }
}

using System.Text;
using System.Text.Json;
using Maui_Valnolor_Windows.Models;
using Maui_Valnolor_Windows.Models.Monitoring;
using Microsoft.AspNetCore.Builder;
using WPF_Valnolor.Repository.Main;
using WPF_Valnolor.Repository.Monitoring;
using WPF_Valnolor.Utils;
using Xunit;

/// <summary>
/// Starts the backend stand-in on 127.0.0.1 and points both base URLs at it.
/// </summary>
public class StandIn : IAsyncLifetime
{
    /// <summary>
    /// Port 0 lets the system pick a free port, and app.Urls shows the bound address only after
    /// StartAsync.
    /// </summary>
    private readonly WebApplication app = ApiServer.Build(["--urls", "http://127.0.0.1:0"]);

    public async Task InitializeAsync()
    {
        await app.StartAsync();
        // The repositories read these variables in their field initializers, so they must be set
        // before either repository is constructed.
        Environment.SetEnvironmentVariable("VALNOLOR_API_URL", app.Urls.First());
        Environment.SetEnvironmentVariable("VALNOLOR_MONITORING_URL", app.Urls.First());
    }

    public Task DisposeAsync() => app.StopAsync();
}

/// <summary>
/// One test a job, through MyRepository and MyRepositoryMonitoring as the windows call them.
/// </summary>
public class JobTests : IClassFixture<StandIn>
{
    private const string Email = "player@valnolor.test";
    private readonly MyRepository repository = new();

    private async Task Login() => Assert.True(await repository.UserLogin(new LoginModel { email = Email, password = "player123" }));

    [Fact]
    public async Task Login_KeepsTheTokenThatLaterCallsSend_AndAWrongPasswordIsRefused()
    {
        Constants.Token = "";
        Assert.Null(await repository.GetUserInfo());
        // A refused login reads as null, so no token is stored and the next call is still refused.
        Assert.False(await repository.UserLogin(new LoginModel { email = Email, password = "wrong" }));
        Assert.Null(await repository.GetUserInfo());

        await Login();
        Assert.Equal(Email, (await repository.GetUserInfo())!.Data.email);
    }

    [Fact]
    public async Task Games_AllOrFilteredOnTheNameIgnoringCase()
    {
        await Login();
        var all = (await repository.GetAllGames(null))!.Data;
        Assert.Equal(["Arena Legends", "Road Racers"], all.Select(g => g.display_name));
        Assert.StartsWith(Environment.GetEnvironmentVariable("VALNOLOR_API_URL")!, all[0].icon_path);

        // "rOAD" matches "Road Racers" only because the name filter ignores case.
        var found = Assert.Single((await repository.GetAllGames("rOAD"))!.Data);
        Assert.Equal(["RoadRacers.exe"], found.packages.Select(p => p.name));
    }

    [Fact]
    public async Task Servers_OfAGame_AndNullForAnUnknownGame()
    {
        await Login();
        var servers = (await repository.GetAllServersByGameId("1"))!.Data;
        Assert.Equal(["Frankfurt", "Stockholm"], servers.Select(s => s.display_name));
        // An unknown game gets 404, which CallAsync gives as null rather than an empty list.
        Assert.Null(await repository.GetAllServersByGameId("99"));
    }

    [Fact]
    public async Task ServerConfig_FreeServerDecodesToItsText_GoldServerGivesTheSubscriptionMessage()
    {
        await Login();
        var shipped = JsonSerializer.Deserialize<Data>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")))!;
        var free = await repository.GetServerConfigInfo("1");
        Assert.Equal(shipped.games[0].servers[0].config, Encoding.UTF8.GetString(Convert.FromBase64String(free.Data.config)));

        var gold = await repository.GetServerConfigInfo("2");
        Assert.Equal("you dont have requirement subscription", gold.Message);
        // anyStatus keeps the 403 body, so Message survives, and the missing Data is replaced by
        // an empty model, which leaves config null.
        Assert.Null(gold.Data.config);
    }

    [Fact]
    public async Task UserInfo_IsTheLoggedInUsersWithSubscriptionTimesInUnixSeconds()
    {
        await Login();
        var user = (await repository.GetUserInfo())!.Data;
        Assert.Equal((1, "free", "Free"), (user.id, user.subscription.subscription_type, user.subscription.subscription_plan));
        // ToUniversalTime makes the check hold whatever DateTimeKind the JSON reader gives.
        Assert.Equal(new DateTime(2026, 1, 15, 10, 0, 0, DateTimeKind.Utc), user.created_at.ToUniversalTime());
        Assert.Equal(4102444800, user.subscription.expiry_time);
    }

    [Fact]
    public async Task VersionAndInstallerInfo_AreAnsweredBeforeLogin_AndMatchThisBuild()
    {
        Constants.Token = "";
        var version = (await repository.GetServerValnolorVersion())!.latest_version;
        // The version loses its dots before the comparison, so "1.2.3" would have to equal 123;
        // both calls succeed with the token cleared.
        Assert.Equal(Constants.CurrentAppVersionStatic, int.Parse(version.Replace(".", "")));
        Assert.Equal(Constants.WiresockVersionInResource, (await repository.GetWireScokMsiInfo("core"))!.Data.version_code);
    }

    [Fact]
    public async Task Monitoring_StartThenEndOfAConnection_AndAnUnknownIdIsRefused()
    {
        var monitoring = new MyRepositoryMonitoring();
        var id = await monitoring.PostStartConnection(new MonitoringSentData { gameName = "Arena Legends", serverName = "Frankfurt", os = "windows", userId = 1, username = Email });
        Assert.False(string.IsNullOrEmpty(id));
        Assert.True(await monitoring.PostEndConnection(id));
        Assert.False(await monitoring.PostEndConnection("unknown"));
    }
}

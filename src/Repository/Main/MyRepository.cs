using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Maui_Valnolor_Windows.Models;
using Maui_Valnolor_Windows.Models.ReturnModel;
using WPF_Valnolor.Models;
using WPF_Valnolor.Utils;

namespace WPF_Valnolor.Repository.Main;

/// <summary>
/// Calls of the main API. The base URL is VALNOLOR_API_URL where it is set, else Constants.BaseUrl.
/// A call that fails gives null.
/// </summary>
public class MyRepository
{
    private static readonly HttpClient client = new();
    private readonly string baseUrl = (Environment.GetEnvironmentVariable("VALNOLOR_API_URL") ?? Constants.BaseUrl).TrimEnd('/') + Constants.StaticUrlPath;

    /// <summary>
    /// Sends the JSON body, if any, with the token of the last login.
    /// </summary>
    internal static async Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, object? body = null)
    {
        using var request = new HttpRequestMessage(method, url);
        request.Headers.Authorization = new AuthenticationHeaderValue(Constants.TokenScheme, Constants.Token);
        if (body != null)
        {
            request.Content = JsonContent.Create(body);
        }
        return await client.SendAsync(request);
    }

    /// <summary>
    /// Reads the answer's JSON; an error status gives null unless anyStatus is set.
    /// </summary>
    internal static async Task<T?> CallAsync<T>(HttpMethod method, string url, object? body = null, bool anyStatus = false) where T : class
    {
        try
        {
            using var response = await SendAsync(method, url, body);
            return anyStatus || response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<T>() : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public async Task<bool> UserLogin(LoginModel model)
    {
        var result = await CallAsync<ReturnModel<string>>(HttpMethod.Post, baseUrl + "login", model);
        if (string.IsNullOrEmpty(result?.Data))
        {
            return false;
        }
        Constants.Token = result.Data;
        return true;
    }

    public Task<ReturnModel<List<GameModel>>?> GetAllGames(string? gameName = null)
    {
        var query = string.IsNullOrEmpty(gameName) ? "" : "?name=" + Uri.EscapeDataString(gameName);
        return CallAsync<ReturnModel<List<GameModel>>>(HttpMethod.Get, baseUrl + "games" + query);
    }

    public Task<ReturnModel<List<ServerModel>>?> GetAllServersByGameId(string gameId)
    {
        return CallAsync<ReturnModel<List<ServerModel>>>(HttpMethod.Get, baseUrl + $"games/{gameId}/servers");
    }

    /// <summary>
    /// Always gives a model with non-null Data; a refusal keeps the server's Message.
    /// </summary>
    public async Task<ReturnModel<ServerConfigModel>> GetServerConfigInfo(string serverId)
    {
        var result = await CallAsync<ReturnModel<ServerConfigModel>>(HttpMethod.Get, baseUrl + $"servers/{serverId}/config", anyStatus: true)
            ?? new ReturnModel<ServerConfigModel>();
        result.Data ??= new ServerConfigModel();
        return result;
    }

    public Task<ReturnModel<UserInfoModel>?> GetUserInfo()
    {
        return CallAsync<ReturnModel<UserInfoModel>>(HttpMethod.Get, baseUrl + "user");
    }

    public Task<UpdateVersionModel?> GetServerValnolorVersion()
    {
        return CallAsync<UpdateVersionModel>(HttpMethod.Get, baseUrl + "version");
    }

    public Task<ReturnModel<MsiFileApiModel>?> GetWireScokMsiInfo(string type)
    {
        return CallAsync<ReturnModel<MsiFileApiModel>>(HttpMethod.Get, baseUrl + "wiresock/" + type);
    }
}

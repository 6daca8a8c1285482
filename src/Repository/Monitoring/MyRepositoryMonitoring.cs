using System.Net.Http;
using Maui_Valnolor_Windows.Models.Monitoring;
using Maui_Valnolor_Windows.Models.ReturnModel;
using WPF_Valnolor.Repository.Main;
using WPF_Valnolor.Utils;

namespace WPF_Valnolor.Repository.Monitoring;

/// <summary>
/// Calls of the monitoring API. The base URL is VALNOLOR_MONITORING_URL where it is set,
/// else Constants.BaseUrlMonitoringApi.
/// </summary>
public class MyRepositoryMonitoring
{
    private readonly string baseUrl = (Environment.GetEnvironmentVariable("VALNOLOR_MONITORING_URL") ?? Constants.BaseUrlMonitoringApi).TrimEnd('/') + Constants.StaticUrlPathMonitoringApi;

    /// <summary>
    /// Logs a connection's start; gives the log's id, or null when the call fails.
    /// </summary>
    public async Task<string?> PostStartConnection(MonitoringSentData model)
    {
        var result = await MyRepository.CallAsync<ReturnModel<string>>(HttpMethod.Post, baseUrl + "start", model);
        return result?.Data;
    }

    /// <summary>
    /// Stamps the end time of the log with this id; false when the call fails.
    /// </summary>
    public async Task<bool> PostEndConnection(string id)
    {
        try
        {
            using var response = await MyRepository.SendAsync(HttpMethod.Post, baseUrl + "end/" + id);
            return response.IsSuccessStatusCode;
        }
        catch (Exception)
        {
            return false;
        }
    }
}

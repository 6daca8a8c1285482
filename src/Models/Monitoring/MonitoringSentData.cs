/*
 * Holds the fields sent as the JSON body when PostStartConnection logs the start of a connection.
 */
namespace Maui_Valnolor_Windows.Models.Monitoring;

public class MonitoringSentData
{
    public string gameName { get; set; }
    public string serverName { get; set; }
    public string os { get; set; }
    public string deviceModel { get; set; }
    public string osVersion { get; set; }
    public int userId { get; set; }
    public string username { get; set; }
}

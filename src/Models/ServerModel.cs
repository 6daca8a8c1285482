namespace Maui_Valnolor_Windows.Models;

public class ServerModel
{
    public int id { get; set; }
    public string display_name { get; set; }
    public string icon_path { get; set; }
    public string icon_path_local { get; set; }
}

/// <summary>
/// A server's tunnel config, base64-encoded.
/// </summary>
public class ServerConfigModel
{
    public string config { get; set; }
}

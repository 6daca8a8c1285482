namespace WPF_Valnolor.Models;

public class UpdateVersionModel
{
    public string latest_version { get; set; }
}

/// <summary>
/// The WireSock installer the server offers.
/// </summary>
public class MsiFileApiModel
{
    public int version_code { get; set; }
    public string link { get; set; }
}

/*
 * Holds one game as read from the API's JSON, with its packages as an array of named entries.
 */
namespace Maui_Valnolor_Windows.Models;

public class GameModel
{
    public int id { get; set; }
    public string display_name { get; set; }
    public string icon_path { get; set; }
    public string icon_path_local { get; set; }
    public string platform_type { get; set; }
    public PackageModel[] packages { get; set; }
}

public class PackageModel
{
    public string name { get; set; }
}

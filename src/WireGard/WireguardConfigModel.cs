/*
 * Holds the settings of a WireGuard-style tunnel configuration as plain string properties,
 * including interface keys, peer endpoint, DNS and IP and app include and exclude lists, with no
 * parsing or validation.
 */
namespace WPF_Valnolor.WireGard;

public class WireguardConfigModel
{
    public string ConfigName { get; set; }
    public string PrivateKey { get; set; }
    public string PublicKey { get; set; }
    public string AllowedIPs { get; set; }
    public string AllowedApps { get; set; }
    public string InterfaceAddress { get; set; }
    public string Endpoint { get; set; }
    public string DisallowedIPs { get; set; }
    public string DisallowedApps { get; set; }
    public string DNS { get; set; }
    public string Address { get; set; }
    public string PresharedKey { get; set; }
    public string PersistentKeepalive { get; set; }
}

/*
 * Holds the login request body and the user record the API returns, with its subscription.
 * created_at is read as a date, while the subscription's times stay plain longs.
 */
namespace Maui_Valnolor_Windows.Models;

public class LoginModel
{
    public string email { get; set; }
    public string password { get; set; }
}

public class UserInfoModel
{
    public int id { get; set; }
    public string email { get; set; }
    /// <summary>
    /// Parsed from the JSON as a DateTime, unlike the subscription's Unix-second longs below.
    /// </summary>
    public DateTime created_at { get; set; }
    public Subscription subscription { get; set; }
}

public class Subscription
{
    public string subscription_plan { get; set; }
    /// <summary>
    /// "free" or "gold".
    /// </summary>
    public string subscription_type { get; set; }
    /// <summary>
    /// Unix seconds, like expiry_time.
    /// </summary>
    public long start_time { get; set; }
    public long expiry_time { get; set; }
}

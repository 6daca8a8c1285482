/*
 * Holds shared values: the key names passed to AppSettings, the session token, the base addresses
 * and paths of the main and monitoring APIs, and version numbers.
 */
namespace WPF_Valnolor.Utils
{
    public class Constants
    {
        /// <summary>
        /// These properties can be replaced at run time, unlike the const members below.
        /// </summary>
        public static string Token { get; set; } = "";
        public static int WiresockVersionInResource { get; set; } = 1471;
        public static string MonitoringId { get; set; } = string.Empty;
        public const int CurrentAppVersionStatic = 1100;
        public static string UserNameKey { get; set; } = "username";
        public static string UserIDKey { get; set; } = "userId";
        public static string PasswordKey { get; set; } = "password";
        public static string RemmberUserkey { get; set; } = "remmber";

        public const string BaseUrl = "https://api.netboost.example";
        public const string StaticUrlPath = "/api/v1/";

        public const string BaseUrlMonitoringApi = "https://mon.netboost.example";
        public const string StaticUrlPathMonitoringApi = "/api/ConnectionLog/";
        public const string TokenScheme = "Bearer";


    }

}

/*
 * Holds launcher settings as public mutable fields with defaults: an admin URL and a health URL
 * for each of four routes, plus DefaultMode and LastMode, both starting as "auto".
 */
namespace SmartFactoryLauncher;

public class AppConfig
{
    public string DefaultMode = "auto";
    public string LanUrl = "http://203.0.113.5/admin/";
    public string TailscaleUrl = "http://100.116.57.57/admin/";
    public string FunnelUrl = "https://desktop-host.tailnet.example/admin/";
    public string Wan2Url = "http://203.0.113.178:38080/admin/";
    /// <summary>
    /// Each health URL uses the same host and port as the admin URL of the same route above.
    /// </summary>
    public string LanHealth = "http://203.0.113.5/health";
    public string TailscaleHealth = "http://100.116.57.57/health";
    public string FunnelHealth = "https://desktop-host.tailnet.example/health";
    public string Wan2Health = "http://203.0.113.178:38080/health";
    public string LastMode = "auto";
}

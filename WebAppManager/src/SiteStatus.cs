/// <summary>
/// Holds a site's name, port and status text as a plain record.
/// </summary>
public class SiteStatus
{
    public string SiteName { get; set; }
    public int Port { get; set; }
    public string Status { get; set; }
}

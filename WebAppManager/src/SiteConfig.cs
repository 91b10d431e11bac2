/// <summary>
/// One site entry, matching a name,path,port line of the site list.
/// </summary>
public class SiteConfig
{
    public string SiteName { get; set; }
    public string PhysicalPath { get; set; }
    public int Port { get; set; }
}

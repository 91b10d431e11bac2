/*
 * Creates, removes and watches IIS sites, keeping a comma-separated name, path and port list in
 * sites.txt and showing each listed site's state in a grid. LoadSitesFromConfig parses the file
 * into _sitesToMonitor and starts one thread-pool loop per site, each tied to a
 * CancellationTokenSource stored by site name. Each loop polls IIS every ten seconds and writes
 * Running, Stopped or Not Exist plus the bound port into the grid through Invoke. Creating and
 * removing change IIS first and then the file, and removal also cancels the loop and rebuilds the
 * grid.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Web.Administration;
using System.Threading;
using System.Linq;

public class WebAppManager
{
    private readonly DataGridView _dataGrid;
    /// <summary>
    /// Read from the monitoring threads while the UI thread adds and removes entries, so both go
    /// through _lock.
    /// </summary>
    public List<SiteConfig> _sitesToMonitor;
    /// <summary>
    /// Names of sites whose monitor loop is running: a loop adds its name on start and removes it
    /// in finally, and RefreshDataGrid reads it.
    /// </summary>
    private readonly HashSet<string> _activeSites = new HashSet<string>();
    private readonly string configFilePath = "sites.txt";
    private const int poolCheckIntervalSeconds = 10;
    /// <summary>
    /// One token source per site name; cancelling it ends that site's loop at its next check.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _cancellationTokens = new ConcurrentDictionary<string, CancellationTokenSource>();
    private readonly object _lock = new object();

    public WebAppManager(DataGridView dataGrid)
    {
        _dataGrid = dataGrid;
        _sitesToMonitor = new List<SiteConfig>();
        InitializeDataGridView();
    }

    private void InitializeDataGridView()
    {
        // UpdateSiteStatusInDataGrid checks and indexes these column names, and the Rows.Add calls
        // rely on the SiteName, Status, Port order.
        _dataGrid.Columns.Clear();
        _dataGrid.Columns.Add("SiteName", "Site Name");
        _dataGrid.Columns.Add("Status", "Status");
        _dataGrid.Columns.Add("Port", "Port");
        _dataGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
    }

    public void LoadSitesFromConfig()
    {
        try
        {
            if (!File.Exists(configFilePath))
            {
                // The new file is empty, so the read below returns no lines and no monitors start.
                using (File.CreateText(configFilePath)) { }
                MessageBox.Show("Configuration file created with default site entry.");
            }

            var lines = File.ReadAllLines(configFilePath);
            lock (_lock)
            {
                _sitesToMonitor.Clear();

                foreach (var line in lines)
                {
                    // Example: "Shop,C:\sites\shop,8080" gives SiteName Shop, PhysicalPath
                    // C:\sites\shop and Port 8080. Fields after the third are ignored, and a comma
                    // inside the path pushes the port out of the third field.
                    var config = line.Split(',');
                    // Lines with fewer than three fields or a non-numeric port are skipped.
                    if (config.Length >= 3 && int.TryParse(config[2], out var port))
                    {
                        var siteName = config[0];
                        var physicalPath = config[1];

                        var siteConfig = new SiteConfig
                        {
                            SiteName = siteName,
                            PhysicalPath = physicalPath,
                            Port = port
                        };

                        _sitesToMonitor.Add(siteConfig);
                    }
                }
            }

            foreach (var siteConfig in _sitesToMonitor)
            {
                var cts = new CancellationTokenSource();
                // The token must be stored before queueing, because MonitorSiteState returns at
                // once when no token is found for the site. The monitor of an earlier load is
                // cancelled, so each site has one.
                if (_cancellationTokens.TryGetValue(siteConfig.SiteName, out var previous))
                {
                    previous.Cancel();
                }
                _cancellationTokens[siteConfig.SiteName] = cts;
                ThreadPool.QueueUserWorkItem(MonitorSiteState, siteConfig);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error loading sites: " + ex.Message);
        }
    }

    public bool CreateOrUpdateWebsite(SiteConfig siteConfig)
    {
        try
        {
            using (var serverManager = new ServerManager())
            {
                // An existing name or a used port returns false before any IIS or file change;
                // IsPortInUse shows its own message.
                var existingSite = serverManager.Sites[siteConfig.SiteName];
                if (existingSite != null)
                {
                    MessageBox.Show("Site already exists.");
                    return false;
                }
                if (IsPortInUse(siteConfig.Port))
                {
                    return false;
                }

                // Folder rights are granted only once the name and port checks have passed.
                AddIISUsersPermissions(siteConfig.PhysicalPath);

                var appPool = serverManager.ApplicationPools.Add(siteConfig.SiteName);
                // An empty runtime version is how IIS marks a pool with no managed code, and
                // AlwaysRunning with AutoStart starts the worker process without waiting for a
                // request.
                appPool.ManagedRuntimeVersion = "";
                appPool.AutoStart = true;
                appPool.ProcessModel.IdentityType = ProcessModelIdentityType.ApplicationPoolIdentity;
                appPool.StartMode = StartMode.AlwaysRunning;
                serverManager.CommitChanges();

                // Sites.Add with a port creates one http binding on all addresses, and the pool
                // named after the site pairs them one to one.
                var site = serverManager.Sites.Add(siteConfig.SiteName, siteConfig.PhysicalPath, siteConfig.Port);
                site.ApplicationDefaults.ApplicationPoolName = siteConfig.SiteName;
                site.ServerAutoStart = true;
                serverManager.CommitChanges();

                // Appends a line in the format LoadSitesFromConfig reads. The site is not added to
                // _sitesToMonitor here, so it is watched only after the next load.
                using (var writer = new StreamWriter(configFilePath, append: true))
                {
                    writer.WriteLine($"{siteConfig.SiteName},{siteConfig.PhysicalPath},{siteConfig.Port}");
                }
                return true;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error: " + ex.Message);
            return false;
        }
    }

    private void MonitorSiteState(object state)
    {
        var siteConfig = (SiteConfig)state;
        // The token is read once, so when a later load cancels this source, this loop ends even
        // though a newer one runs.
        if (!_cancellationTokens.TryGetValue(siteConfig.SiteName, out var cts))
        {
            return;
        }

        var token = cts.Token;
        lock (_lock)
        {
            _activeSites.Add(siteConfig.SiteName);
        }

        using (var serverManager = new ServerManager())
        {
            try
            {
                // Cancellation is checked only here, so a cancelled loop can run on for up to ten
                // seconds while it sleeps.
                while (!token.IsCancellationRequested)
                {
                    var site = serverManager.Sites.FirstOrDefault(s => s.Name == siteConfig.SiteName);

                    if (site != null)
                    {
                        bool isRunning = site.State == ObjectState.Started;
                        UpdateSiteStatusInDataGrid(siteConfig.SiteName, isRunning);
                    }
                    else
                    {
                        UpdateSiteStatusInDataGrid(siteConfig.SiteName, null);
                    }

                    Thread.Sleep(TimeSpan.FromSeconds(poolCheckIntervalSeconds));

                }
            }
            catch (Exception)
            {
                // Any failure ends the loop for good and leaves the site shown as Stopped; nothing
                // restarts it.
                UpdateSiteStatusInDataGrid(siteConfig.SiteName, false);

            }
            finally
            {
                lock (_lock)
                {
                    _activeSites.Remove(siteConfig.SiteName);
                }
            }
        }
    }

    /// <summary>
    /// Runs on a monitor thread: the IIS reads happen there, and only grid access goes to the UI
    /// thread through Invoke, which blocks the caller. Example: a started site bound to 8080 shows
    /// Running and 8080, and a site whose first binding has no endpoint shows N/A.
    /// </summary>
    private void UpdateSiteStatusInDataGrid(string siteName, bool? isRunning)
    {
        if (_dataGrid == null)
        {
            MessageBox.Show("DataGridView is not initialized.");
            return;
        }

        if (!_dataGrid.Columns.Contains("SiteName") || !_dataGrid.Columns.Contains("Status") || !_dataGrid.Columns.Contains("Port"))
        {
            MessageBox.Show("DataGridView columns 'SiteName', 'Status', or 'Port' are missing.");
            return;
        }

        bool monitored;
        lock (_lock)
        {
            monitored = _sitesToMonitor.Any(site => site.SiteName == siteName);
        }
        // A loop may still run for a name that has left the list, after RemoveSiteFromMonitoring
        // or after a reload without it; its updates then delete the row rather than refresh it.
        if (!monitored)
        {
            _dataGrid.Invoke(() =>
            {
                var existingRow = _dataGrid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => r.Cells["SiteName"].Value?.ToString() == siteName);
                if (existingRow != null)
                {
                    _dataGrid.Rows.Remove(existingRow);
                }
            });
            return;
        }

        int? portNumber = null;
        using (var serverManager = new ServerManager())
        {
            var site = serverManager.Sites.FirstOrDefault(s => s.Name == siteName);
            if (site != null)
            {
                portNumber = site.Bindings.FirstOrDefault()?.EndPoint?.Port;
            }
        }

        _dataGrid.Invoke(() =>
        {
            // Rows are matched by the SiteName cell: the first match is updated, and a row is
            // added only when none exists.
            var row = _dataGrid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => r.Cells["SiteName"].Value?.ToString() == siteName);
            if (row != null)
            {
                row.Cells["Status"].Value = isRunning == null ? "Not Exist" : (isRunning.Value ? "Running" : "Stopped");
                row.Cells["Port"].Value = portNumber?.ToString() ?? "N/A";
            }
            else
            {
                var statusText = isRunning == null ? "Not Exist" : (isRunning.Value ? "Running" : "Stopped");
                _dataGrid.Rows.Add(siteName, statusText, portNumber?.ToString() ?? "N/A");
            }
        });
    }

    public void UpdateDataGrid(List<SiteConfig> sites)
    {
        // Clearing DataSource first makes the grid re-read the list even when the same instance is
        // passed again.
        _dataGrid.DataSource = null;
        _dataGrid.DataSource = sites;
    }

    private bool IsPortInUse(int port)
    {
        using var serverManager = new ServerManager();
        // Checks every IIS site, started or not, on port alone whatever the address or host name,
        // then checks live TCP listeners, so a port held outside IIS also counts.
        foreach (var site in serverManager.Sites)
        {
            // Bindings other than http and https have no endpoint.
            if (site.Bindings.Any(binding => binding.EndPoint?.Port == port))
            {
                MessageBox.Show($"Port {port} is already in use by another website: {site.Name}.");
                return true;
            }
        }

        var ipGlobalProperties = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties();
        var activeTcpListeners = ipGlobalProperties.GetActiveTcpListeners();

        foreach (var endpoint in activeTcpListeners)
        {
            if (endpoint.Port == port)
            {
                MessageBox.Show($"Port {port} is already in use by another process.");
                return true;
            }
        }

        return false;
    }

    private void RemoveSiteFromDataGrid(string siteName)
    {
        _dataGrid.Invoke(() =>
        {
            var row = _dataGrid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => r.Cells["SiteName"].Value?.ToString() == siteName);
            if (row != null)
            {
                _dataGrid.Rows.Remove(row);
            }
        });
    }

    public void RemoveWebsite(string siteName)
    {
        try
        {
            using (var serverManager = new ServerManager())
            {
                var site = serverManager.Sites[siteName];
                // The pool name comes from the root application and is read before the site is
                // removed; it is null when the site or root application is missing.
                var appPoolName = site?.Applications["/"]?.ApplicationPoolName;

                if (site != null)
                {
                    serverManager.Sites.Remove(site);

                    if (!string.IsNullOrEmpty(appPoolName))
                    {
                        var appPool = serverManager.ApplicationPools[appPoolName];
                        if (appPool != null)
                        {
                            serverManager.ApplicationPools.Remove(appPool);
                        }
                    }

                    // Site and pool removal are saved together, then the file, monitoring and grid
                    // follow in that order, so RefreshDataGrid no longer lists the site.
                    serverManager.CommitChanges();
                    RemoveSiteFromConfig(siteName);
                    RemoveSiteFromMonitoring(siteName);
                    RefreshDataGrid();
                }
                else
                {
                    MessageBox.Show("Site '" + siteName + "' does not exist.");
                }
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error: " + ex.Message);
        }
    }

    private void RefreshDataGrid()
    {
        _dataGrid.Invoke(() =>
        {
            _dataGrid.Rows.Clear();
            lock (_lock)
            {
                foreach (var site in _sitesToMonitor)
                {
                    // Running here means a monitor loop is active, not the IIS state. The next
                    // poll overwrites it with the IIS state and port, and until then the Port cell
                    // is empty.
                    var status = _activeSites.Contains(site.SiteName) ? "Running" : "Stopped";
                    _dataGrid.Rows.Add(site.SiteName, status);
                }
            }
        });
    }

    public void RemoveSiteFromConfig(string siteName)
    {
        try
        {
            var lines = File.ReadAllLines(configFilePath).ToList();
            // Matching the name plus a comma spares similar names: removing Shop drops
            // "Shop,C:\s,80" but keeps "Shop2,C:\s2,81". The whole file is rewritten.
            var updatedLines = lines.Where(line => !line.StartsWith(siteName + ",")).ToList();

            File.WriteAllLines(configFilePath, updatedLines);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error removing site from config: " + ex.Message);
        }
    }

    public void RemoveSiteFromMonitoring(string siteName)
    {
        try
        {
            if (_cancellationTokens.TryGetValue(siteName, out var cts))
            {
                // Cancelling stops the loop at its next check, and removing the entry lets a later
                // load store a fresh source.
                cts.Cancel();
                _cancellationTokens.TryRemove(siteName, out _);
            }

            var siteToRemove = _sitesToMonitor.FirstOrDefault(site => site.SiteName == siteName);
            if (siteToRemove != null)
            {
                lock (_lock)
                {
                    _sitesToMonitor.Remove(siteToRemove);
                }
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error removing site from monitoring: " + ex.Message);
        }

    }

    private void AddIISUsersPermissions(string path)
    {
        // GetAccessControl throws when the folder does not exist; CreateOrUpdateWebsite's catch
        // turns that into a message and false before any IIS change.
        var dirInfo = new DirectoryInfo(path);
        var dirSecurity = dirInfo.GetAccessControl();

        // Grants the IIS_IUSRS group list, read, execute, create and append rights, with no
        // delete. The inherit flags with PropagationFlags.None apply the rule to the folder, its
        // subfolders and its files.
        dirSecurity.AddAccessRule(new FileSystemAccessRule(
            @"IIS_IUSRS", // IIS Users
            FileSystemRights.ListDirectory | FileSystemRights.CreateFiles | FileSystemRights.AppendData | FileSystemRights.ReadExtendedAttributes | FileSystemRights.WriteExtendedAttributes | FileSystemRights.ExecuteFile | FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes | FileSystemRights.ReadPermissions,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
            PropagationFlags.None,
            AccessControlType.Allow));

        dirInfo.SetAccessControl(dirSecurity);
    }
}

/*
 * Builds the site manager's window in code. A row of fields and buttons sits on top; below it a
 * horizontal split shows the sites grid above the log list and the log text. The grid and log
 * controls are handed to WebAppManager and LogViewer. The form itself only reads the fields: it
 * builds a SiteConfig on Create, passes the site name on Remove, and loads the sites once the form
 * has loaded.
 */
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// The site manager's window: the monitored sites with the fields to create or remove one, and the
/// Modbus API's monthly logs.
/// </summary>
public class MainForm : Form
{
    private readonly DataGridView _gridSites = new DataGridView { Name = "gridSites", Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false };
    private readonly TextBox _textSiteName = new TextBox { Name = "textSiteName", Width = 150 };
    private readonly TextBox _textPhysicalPath = new TextBox { Name = "textPhysicalPath", Width = 250 };
    /// <summary>
    /// The range 1-65535 accepts only valid TCP port numbers; the default is 80.
    /// </summary>
    private readonly NumericUpDown _numericPort = new NumericUpDown { Name = "numericPort", Minimum = 1, Maximum = 65535, Value = 80 };
    private readonly ListBox _listBoxLogs = new ListBox { Name = "listBoxLogs", Dock = DockStyle.Fill };
    private readonly TextBox _textBoxLogContents = new TextBox { Name = "textBoxLogContents", Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both };
    private readonly WebAppManager _webAppManager;
    private readonly LogViewer _logViewer;

    public MainForm()
    {
        Text = "Site Manager";
        ClientSize = new Size(1000, 700);

        var buttonCreate = new Button { Name = "buttonCreate", Text = "Create", AutoSize = true };
        buttonCreate.Click += (sender, e) =>
        {
            var siteConfig = new SiteConfig { SiteName = _textSiteName.Text, PhysicalPath = _textPhysicalPath.Text, Port = (int)_numericPort.Value };
            // The grid is reloaded only when the create call reports success.
            if (_webAppManager.CreateOrUpdateWebsite(siteConfig))
            {
                _webAppManager.LoadSitesFromConfig();
            }
        };
        var buttonRemove = new Button { Name = "buttonRemove", Text = "Remove", AutoSize = true };
        // Remove uses only the site name; the folder and port fields are ignored, and the grid is
        // not reloaded here.
        buttonRemove.Click += (sender, e) => _webAppManager.RemoveWebsite(_textSiteName.Text);

        var siteFields = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        siteFields.Controls.AddRange(new Control[]
        {
            new Label { Text = "Site name", AutoSize = true, Anchor = AnchorStyles.Left }, _textSiteName,
            new Label { Text = "Folder", AutoSize = true, Anchor = AnchorStyles.Left }, _textPhysicalPath,
            new Label { Text = "Port", AutoSize = true, Anchor = AnchorStyles.Left }, _numericPort,
            buttonCreate, buttonRemove
        });

        var logs = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1 };
        logs.Panel1.Controls.Add(_listBoxLogs);
        logs.Panel2.Controls.Add(_textBoxLogContents);

        var sitesAndLogs = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
        sitesAndLogs.Panel1.Controls.Add(_gridSites);
        sitesAndLogs.Panel2.Controls.Add(logs);

        // Docking works from the last added control backward, so the top fields claim their height
        // first and the split fills the rest.
        Controls.Add(sitesAndLogs);
        Controls.Add(siteFields);
        // Set once the containers are docked into the 1000x700 client area: 250 pixels go to the
        // grid and 200 to the log list.
        sitesAndLogs.SplitterDistance = 250;
        logs.SplitterDistance = 200;

        // Assigned after the button handlers are created; this works because the handlers run only
        // on a click, after construction has finished.
        _webAppManager = new WebAppManager(_gridSites);
        _logViewer = new LogViewer(_listBoxLogs, _textBoxLogContents);
        // The manager updates the grid through Control.Invoke, so monitoring starts once the
        // handles exist.
        Load += (sender, e) => _webAppManager.LoadSitesFromConfig();
    }
}

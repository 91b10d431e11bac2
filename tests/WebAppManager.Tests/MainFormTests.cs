/*
 * Drives the WebAppManager main form through its controls on a fresh working folder holding
 * sites.txt, the ServerManager configuration and the log folder. All forms live on one background
 * STA thread running a message loop. StartForm creates each form there, and every read or click
 * goes through Invoke or BeginInvoke. Checks poll with WaitFor, and CloseMessage closes message
 * boxes from the test thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.Administration;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test shows the real main form in a new working folder that holds sites.txt, the IIS
/// stand-in's file and ModbusAPIWeb/logs, and hides it afterwards. All forms share one UI thread,
/// as Mono's drawing fails now and then when windows of several threads draw at once.
/// </summary>
public class MainFormTests : IDisposable
{
    private static readonly Control UiThread = StartUiThread();
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "WebAppManager.Tests", Guid.NewGuid().ToString());
    private MainForm _form;

    public MainFormTests()
    {
        Directory.CreateDirectory(Path.Combine(_folder, "ModbusAPIWeb", "logs"));
        // The relative sites.txt and the ServerManager configuration must land in this test's
        // folder, so it is made current before either is written.
        Environment.CurrentDirectory = _folder;
        // Alpha is a site in the stand-in; Beta is only in sites.txt.
        using (var serverManager = new ServerManager())
        {
            serverManager.ApplicationPools.Add("Alpha");
            var site = serverManager.Sites.Add("Alpha", _folder, 8081);
            site.ApplicationDefaults.ApplicationPoolName = "Alpha";
            site.ServerAutoStart = true;
            serverManager.CommitChanges();
        }
        File.WriteAllLines("sites.txt", new[] { $"Alpha,{_folder},8081", $"Beta,{_folder},8082" });
    }

    /// <summary>
    /// _form stays null when a test never started the form; Invoke waits until it is hidden.
    /// </summary>
    public void Dispose() => _form?.Invoke(new Action(_form.Hide));

    [Fact]
    public void MonitorsEachSiteOfSitesTxt()
    {
        StartForm();

        WaitFor(() => Rows().Length == 2);
        // Rows are name|state|port; Beta, absent from ServerManager, shows Not Exist and N/A, and
        // sorting ignores grid order.
        Assert.Equal(new[] { "Alpha|Running|8081", "Beta|Not Exist|N/A" }, Rows().OrderBy(row => row));
    }

    [Fact]
    public void RemovingASiteTakesItOutOfIisSitesTxtAndTheGrid()
    {
        StartForm();
        WaitFor(() => Rows().Length == 2);

        // Invoke returns only after the click handler has run, so the checks below need no
        // waiting.
        OnUiThread(() =>
        {
            Find<TextBox>("textSiteName").Text = "Alpha";
            Find<Button>("buttonRemove").PerformClick();
        });

        using (var serverManager = new ServerManager())
        {
            Assert.Null(serverManager.Sites["Alpha"]);
            Assert.Null(serverManager.ApplicationPools["Alpha"]);
        }
        Assert.Equal(new[] { $"Beta,{_folder},8082" }, File.ReadAllLines("sites.txt"));
        Assert.Equal(new[] { "Beta" }, Rows().Select(row => row.Split('|')[0]));
    }

    [Fact]
    public void CreatingASiteUnderATakenNameIsRefusedBeforeTheFolderRightsStep()
    {
        StartForm();
        WaitFor(() => Rows().Length == 2);

        // BeginInvoke, because the click opens a modal message box and Invoke would block until it
        // closed; CloseMessage closes it from this thread.
        _form.BeginInvoke(new Action(() =>
        {
            Find<TextBox>("textSiteName").Text = "Alpha";
            Find<TextBox>("textPhysicalPath").Text = _folder;
            Find<Button>("buttonCreate").PerformClick();
        }));

        Assert.Equal("Site already exists.", CloseMessage());
    }

    [Fact]
    public void ShowsTheNewestLogAndFollowsTheSelectedOne()
    {
        string older = StartFormWithTwoMonthsOfLogs();

        Assert.Equal(new[] { "Logs of 2026-12", "Logs of 2026-11" }, OnUiThread(() => Find<ListBox>("listBoxLogs").Items.Cast<string>().ToArray()));
        Assert.Equal("december\n", LogText());

        OnUiThread(() => Find<ListBox>("listBoxLogs").SelectedIndex = 1);
        Assert.Equal("november\n", LogText());

        // The form keeps following the selected file, so the appended line shows up only after a
        // while.
        File.AppendAllText(older, "written by the service\n");
        WaitFor(() => LogText() == "november\nwritten by the service\n");
    }

    [Fact]
    public void ALogThatCannotBeReadGivesAMessageAndNoText()
    {
        string older = StartFormWithTwoMonthsOfLogs();

        // FileShare.None keeps the form from reading the file it is switched to, so it gives up
        // with a message box. Once the box is closed, the text ends empty.
        using (new FileStream(older, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            _form.BeginInvoke(new Action(() => Find<ListBox>("listBoxLogs").SelectedIndex = 1));
            Assert.Equal("Unable to read log file after multiple attempts.", CloseMessage());
        }
        WaitFor(() => LogText() == "");
    }

    [Fact]
    public void StartsBeforeTheServiceHasLogged()
    {
        // With no logs folder at all the form must still show, with an empty list.
        Directory.Delete(Path.Combine(_folder, "ModbusAPIWeb", "logs"));
        StartForm();

        Assert.Empty(OnUiThread(() => Find<ListBox>("listBoxLogs").Items.Cast<string>().ToArray()));
    }

    /// <summary>
    /// Writes the logs of November and December 2026, starts the form and gives November's file.
    /// </summary>
    private string StartFormWithTwoMonthsOfLogs()
    {
        string older = Path.Combine(_folder, "ModbusAPIWeb", "logs", "ModbusAPI_logs202611.txt");
        File.WriteAllText(older, "november\n");
        File.WriteAllText(Path.Combine(_folder, "ModbusAPIWeb", "logs", "ModbusAPI_logs202612.txt"), "december\n");
        StartForm();
        return older;
    }

    private static Control StartUiThread()
    {
        Control control = null;
        var started = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            // CreateControl gives the control the handle BeginInvoke needs, and started is set
            // only afterwards, so the returned control always has one.
            control = new Control();
            control.CreateControl();
            started.Set();
            // The loop runs without a main form for the life of the process; IsBackground keeps it
            // from holding the test process open.
            System.Windows.Forms.Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        started.Wait();
        return control;
    }

    private void StartForm()
    {
        var shown = new ManualResetEventSlim();
        // The form is created on the UI thread so that loop owns it; Shown releases the test
        // thread, which fails after 30 s.
        UiThread.BeginInvoke(new Action(() =>
        {
            _form = new MainForm();
            _form.Shown += (sender, e) => shown.Set();
            _form.Show();
        }));
        Assert.True(shown.Wait(TimeSpan.FromSeconds(30)), "the form did not show");
    }

    private T OnUiThread<T>(Func<T> read) => (T)_form.Invoke(read);

    private void OnUiThread(Action action) => _form.Invoke(action);

    /// <summary>
    /// Nested controls are searched too, and Single fails unless exactly one has the name.
    /// </summary>
    private T Find<T>(string name) where T : Control => (T)_form.Controls.Find(name, true).Single();

    private string[] Rows() => OnUiThread(() => Find<DataGridView>("gridSites").Rows.Cast<DataGridViewRow>()
        .Select(row => string.Join("|", row.Cells.Cast<DataGridViewCell>().Select(cell => cell.Value))).ToArray());

    private string LogText() => OnUiThread(() => Find<TextBox>("textBoxLogContents").Text);

    /// <summary>
    /// Waits for a message box and closes it, giving its text, which Mono's message box keeps in a
    /// field of its own.
    /// </summary>
    private static string CloseMessage()
    {
        Form box = null;
        // The box is found among open forms by its type name, polled because it appears only after
        // the click.
        WaitFor(() => (box = System.Windows.Forms.Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.GetType().Name == "MessageBoxForm")) != null);
        return (string)box.Invoke(new Func<string>(() =>
        {
            // The text is read through the private msgbox_text field on the box's own thread
            // before closing it.
            var text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
            box.Close();
            return text;
        }));
    }

    private static void WaitFor(Func<bool> condition)
    {
        // Polls every 100 ms for up to 20 s; a condition already true returns at once, and one
        // still false past the deadline fails the test.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            Thread.Sleep(100);
        }
    }
}

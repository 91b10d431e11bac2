using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The Modbus API started as its own process, as the README starts it, in a new working folder,
/// so that each instance has its own request counter and its own logs folder. With a device, the
/// device stand-in from stubs/ runs beside it.
/// </summary>
public sealed class ModbusApiProcess : IDisposable
{
    private readonly List<Process> _processes = new();
    private readonly HttpClient _client;

    public string Folder { get; } = Directory.CreateTempSubdirectory("Modbus_API.Tests").FullName;
    public int DevicePort { get; } = FreePort();

    public ModbusApiProcess(string deviceInputs = null)
    {
        if (deviceInputs != null)
        {
            string root = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs")))
            {
                root = Path.GetDirectoryName(root);
            }
            Start(Path.Combine(root, "stubs", "modbus_device.py"), $"--port {DevicePort} --inputs {deviceInputs}");
            WaitUntil(() => { using var probe = new TcpClient("127.0.0.1", DevicePort); return true; });
        }

        int apiPort = FreePort();
        Start("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Modbus_API.dll")}\" --urls http://127.0.0.1:{apiPort} --contentRoot \"{AppContext.BaseDirectory}\"");
        _client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{apiPort}/Modbus/") };
        WaitUntil(() => _client.GetAsync("ReadCoils").Result != null);
    }

    /// <summary>
    /// The query that points a read at the device.
    /// </summary>
    public string Device => $"IpAddress=127.0.0.1&Port={DevicePort}";

    public HttpResponseMessage Get(string routeAndQuery, string credentials = "modbus:modbus") =>
        Send(new HttpRequestMessage(HttpMethod.Get, routeAndQuery), credentials);

    /// <summary>
    /// A write to the device from startAddress; a flag named here is set to true.
    /// </summary>
    public HttpResponseMessage Post(string route, int startAddress, object values, string flag = null)
    {
        var body = new Dictionary<string, object> { ["IpAddress"] = "127.0.0.1", ["Port"] = DevicePort, ["StartAddress"] = startAddress, ["Values"] = values };
        if (flag != null)
        {
            body[flag] = true;
        }
        return Send(new HttpRequestMessage(HttpMethod.Post, route) { Content = JsonContent.Create(body) }, "modbus:modbus");
    }

    private HttpResponseMessage Send(HttpRequestMessage request, string credentials)
    {
        if (credentials != null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(credentials)));
        }
        return _client.Send(request);
    }

    /// <summary>
    /// Reads an answer that must be 200 as the values it holds.
    /// </summary>
    public T[] Values<T>(HttpResponseMessage response)
    {
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JsonSerializer.Deserialize<T[]>(Body(response));
    }

    public static string Error(HttpResponseMessage response)
    {
        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        return JsonDocument.Parse(Body(response)).RootElement.GetProperty("error").GetString();
    }

    public static string Body(HttpResponseMessage response) => response.Content.ReadAsStringAsync().Result;

    /// <summary>
    /// The text of this month's log file, the one the site manager lists.
    /// </summary>
    public string MonthLog()
    {
        string file = Path.Combine(Folder, "logs", $"ModbusAPI_logs{DateTime.Now:yyyyMM}.txt");
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return new StreamReader(stream).ReadToEnd();
    }

    public void Dispose()
    {
        _processes.ForEach(process => { process.Kill(true); process.WaitForExit(); });
        _client.Dispose();
        Directory.Delete(Folder, true);
    }

    private void Start(string fileName, string arguments)
    {
        var startInfo = new ProcessStartInfo(fileName, arguments) { WorkingDirectory = Folder, RedirectStandardOutput = true, RedirectStandardError = true };
        var process = Process.Start(startInfo);
        process.OutputDataReceived += (sender, e) => { };
        process.ErrorDataReceived += (sender, e) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        _processes.Add(process);
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static void WaitUntil(Func<bool> ready)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(30); ; Thread.Sleep(200))
        {
            try
            {
                if (ready())
                {
                    return;
                }
            }
            catch (Exception) when (DateTime.UtcNow < deadline)
            {
            }
        }
    }
}

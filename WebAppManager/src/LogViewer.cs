/*
 * Lists the monthly log files in a logs folder under the working directory, shows the newest one
 * and refreshes it as it is written. Each list entry is display text built from a file name, and
 * GetLogFilePath turns it back into a path, so the two formats must stay in step. Loading a file
 * records it as current, fills the text box and moves the single watcher onto it. Watcher events
 * arrive off the UI thread and are marshalled back before the text box is touched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

public class LogViewer
{
    private readonly ListBox _listBoxLogs;
    private readonly TextBox _textBoxLogContents;
    private FileSystemWatcher _fileWatcher;
    /// <summary>
    /// Relative to the process working directory, not to the executable's folder.
    /// </summary>
    private readonly string _logsDirectory = Path.Combine(".", "ModbusAPIWeb", "logs");
    /// <summary>
    /// Path of the file the watcher follows; each change event is compared with it.
    /// </summary>
    private string _currentLogFile;

    public LogViewer(ListBox listBoxLogs, TextBox textBoxLogContents)
    {
        _listBoxLogs = listBoxLogs;
        _textBoxLogContents = textBoxLogContents;

        LoadAvailableLogs();
        _listBoxLogs.SelectedIndexChanged += ListBoxLogs_SelectedIndexChanged;
        ShowLatestLog();
    }

    public void LoadAvailableLogs()
    {
        // Until the service has logged once there is no folder, and so no month to list.
        if (!Directory.Exists(_logsDirectory))
        {
            return;
        }

        // A name must be the prefix plus exactly six digits, year then month. All paths share one
        // folder and prefix, so sorting them descending puts the newest month first, for example
        // ModbusAPI_logs202405.txt before ModbusAPI_logs202312.txt.
        List<string> logFiles = Directory.GetFiles(_logsDirectory, "ModbusAPI_logs*.txt")
                                         .Where(f => Regex.IsMatch(Path.GetFileName(f), @"ModbusAPI_logs\d{6}\.txt"))
                                         .OrderByDescending(f => f)
                                         .ToList();

        _listBoxLogs.Items.Clear();

        foreach (var logFile in logFiles)
        {
            string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(logFile);
            Match match = Regex.Match(fileNameWithoutExtension, @"ModbusAPI_logs(\d{4})(\d{2})");
            if (match.Success)
            {
                string year = match.Groups[1].Value;
                string month = match.Groups[2].Value;
                _listBoxLogs.Items.Add($"Logs of {year}-{month}");
            }
        }
    }

    private void ShowLatestLog()
    {
        if (_listBoxLogs.Items.Count > 0)
        {
            _listBoxLogs.SelectedIndex = 0;
            LoadLogContent(GetLogFilePath(_listBoxLogs.SelectedItem.ToString()));
        }
    }

    private string GetLogFilePath(string displayText)
    {
        // Reverses the display format: "Logs of 2024-05" becomes "202405", which gives
        // logs\ModbusAPI_logs202405.txt.
        string fileDate = displayText.Replace("Logs of ", "").Replace("-", "");
        return Path.Combine(_logsDirectory, $"ModbusAPI_logs{fileDate}.txt");
    }

    private void LoadLogContent(string logFilePath)
    {
        // A file deleted after listing is ignored, and the previous content and watcher stay in
        // place.
        if (!File.Exists(logFilePath))
        {
            return;
        }

        _currentLogFile = logFilePath;
        _textBoxLogContents.Text = ReadLogFileWithRetry(logFilePath);
        SetupFileWatcher(logFilePath);
    }

    private void SetupFileWatcher(string logFilePath)
    {
        // Only one file is watched at a time, so the old watcher is disposed before the new one is
        // made.
        _fileWatcher?.Dispose();

        _fileWatcher = new FileSystemWatcher(Path.GetDirectoryName(logFilePath))
        {
            Filter = Path.GetFileName(logFilePath),
            NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName
        };

        _fileWatcher.Changed += (s, e) => OnLogFileChanged(e.FullPath);
        _fileWatcher.EnableRaisingEvents = true;
    }

    private void OnLogFileChanged(string logFilePath)
    {
        // Drops events for any other path, such as a late event for a file that is no longer
        // selected.
        if (_currentLogFile == logFilePath)
        {
            // Invoke runs the read on the UI thread and blocks the watcher thread until it
            // finishes.
            _textBoxLogContents.Invoke(() =>
            {
                _textBoxLogContents.Text = ReadLogFileWithRetry(logFilePath);
            });
        }
    }

    private string ReadLogFileWithRetry(string filePath)
    {
        const int maxRetries = 3;
        const int delayMs = 200;

        // Makes up to three attempts 200 ms apart and retries only on IOException; other
        // exceptions propagate. FileShare.ReadWrite lets the open succeed while a writer still
        // holds the file. On both call paths this blocks the UI thread, and after the last failure
        // the empty result replaces the text box contents.
        for (int i = 0; i < maxRetries; i++)
        {
            try
            {
                using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var reader = new StreamReader(fs);
                return reader.ReadToEnd();
            }
            catch (IOException)
            {
                Thread.Sleep(delayMs);
            }
        }

        MessageBox.Show("Unable to read log file after multiple attempts.");
        return string.Empty;
    }

    private void ListBoxLogs_SelectedIndexChanged(object sender, EventArgs e)
    {
        if (_listBoxLogs.SelectedItem != null)
        {
            string logFilePath = GetLogFilePath(_listBoxLogs.SelectedItem.ToString());
            LoadLogContent(logFilePath);
        }
    }
}

using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Timers;

namespace MultiSportFirmwareReprogrammer.Services
{
  /// <summary>
  /// Queues prefixed, timestamped lines and appends them to a dated file in batches every 20 ms.
  /// </summary>
  public class Logger
  {
    /// <summary>
    /// Associate each prefix with a category.
    /// </summary>
    private readonly string _debugPrefix;
    private readonly string _warningPrefix;
    private readonly string _errorPrefix;
    private readonly string _exceptionPrefix;
    private readonly string _inputPrefix;
    private readonly string _outputPrefix;

    /// <summary>
    /// Logs get appended to this file at the end of its operation.
    /// </summary>
    private readonly string _logDirectoryPath;
    private string _currentLogFilePath;
    private readonly object _fileLock;

    /// <summary>
    /// The log statements calls will enqueue these log statements.
    /// </summary>
    private readonly ConcurrentQueue<string> _logQueue = new ConcurrentQueue<string>();

    /// <summary>
    /// Use this timer to set the interval for appending logs to the log file.
    /// </summary>
    private readonly Timer _logTimer = new Timer(20.0);

    /// <summary>
    /// Sets the prefixes, finds the log directory, hooks the timer that appends the queued logs,
    /// and starts the first dated log file.
    /// </summary>
    public Logger()
    {
      // The lock must exist before UpdateLogFilePath runs at the end of the constructor.
      _fileLock = new object();
      _debugPrefix = "DEBUG: ";
      _warningPrefix = "WARNING: ";
      _errorPrefix = "ERROR: ";
      _exceptionPrefix = "EXCEPTION: ";
      _inputPrefix = "INPUT: ";
      _outputPrefix = "OUTPUT: ";
      // GetDatedFilePath throws unless this directory exists, so it must be resolved before the
      // first file path.
      _logDirectoryPath = GetLogDirectoryPath();
      _logTimer.Elapsed += OnLogTimerElapsed;
      UpdateLogFilePath();
    }

    /// <summary>
    /// Enqueue a given string for eventual logging.
    /// </summary>
    /// <param name="timestamp">The time the log was timestamped at.</param>
    /// <param name="category">The category of the log statement.</param>
    /// <param name="message">Log statement string.</param>
    public void Log(TimeSpan timestamp, Category category, string message)
    {
      // Our log statements get queued for appending to file later.
      _logQueue.Enqueue(Stamped(timestamp, Prefixed(category, message)));
    }

    /// <summary>
    /// Enqueue a given formatted string for eventual logging.
    /// </summary>
    /// <param name="timestamp">The time the log was timestamped at.</param>
    /// <param name="category">The category of the log statement.</param>
    /// <param name="format">A composite format string</param>
    /// <param name="args">An object array that contains zero or more objects to format.</param>
    public void Log(TimeSpan timestamp, Category category, string format, params string[] args)
    {
      // Only string arguments are accepted for the format.
      Log(timestamp, category, string.Format(format, args));
    }

    /// <summary>
    /// Find or create a directory where the logs will be written to.
    /// </summary>
    /// <returns></returns>
    private string GetLogDirectoryPath()
    {
      // Relative to the current working directory, not the executable's location.
      var logDir = Path.Combine(Directory.GetCurrentDirectory(), "DEBUG LOGS");

      if (!Directory.Exists(logDir))
      {
        try
        {
          Directory.CreateDirectory(logDir);
        }
        catch
        {
          // If we can't create the directory, then just use the current directory.
          return Directory.GetCurrentDirectory();
        }
      }

      return logDir;
    }

    /// <summary>
    /// Creates or updates the log file path to a new dated file (not the same as the last dated file)
    /// in the provided directory path.
    /// </summary>
    public void UpdateLogFilePath(string fileNamePrefix = "")
    {
      lock (_fileLock)
      {
        // The timer is stopped so no append runs against the old path, then restarted after the
        // switch.
        _logTimer.Stop();

        // If we're in the middle of a log file, finish that file before
        // starting a new one.
        if (_logQueue.Any())
        {
          // Record what we've got in one file, create a new file, start over
          // from scratch.
          using (var file = File.Exists(_currentLogFilePath) ? File.AppendText(_currentLogFilePath) : File.CreateText(_currentLogFilePath))
          {
            string logStatement;
            while (_logQueue.TryDequeue(out logStatement))
            {
              file.WriteLine(logStatement);
            }

            file.WriteLine(string.Format("### Log file path is changing, end of log. ###"));
          }
        }

        _currentLogFilePath = GetDatedFilePath(_logDirectoryPath, fileNamePrefix);

        // Each subsequent file we record to should be a around a certain time,
        // so restart the timer.
        _logTimer.Start();
      }
    }

    /// <summary>
    /// Returns a new dated file path in a provided directory path.
    /// </summary>
    private string GetDatedFilePath(string directory, string fileNamePrefix)
    {
      if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
      {
        throw new ArgumentException("Directory must be an existing directory path.", "directory");
      }

      var path = "";
      var i = 1;

      do
      {
        // With a prefix, each retry bumps the counter; without one, the loop waits for the time
        // stamp to change.
        var iStr = string.IsNullOrWhiteSpace(fileNamePrefix) ? string.Empty : fileNamePrefix + (i++) + " - ";
        // Holds only minutes, seconds and ten-thousandths, e.g. "07.42.1234.txt", so the same name
        // can come back an hour later and the existence check then picks another.
        var dateStamp = DateTime.Now.ToString("mm.ss.ffff");
        var fileStr = string.Format("{0}{1}.txt", iStr, dateStamp);

        path = Path.Combine(directory, fileStr);
      }
      while (File.Exists(path));

      return path;
    }

    /// <summary>
    /// Handle appending our log statements.
    /// </summary>
    private void OnLogTimerElapsed(object sender, EventArgs e)
    {
      // Lock so no one changes the _currentLogFilePath in the middle of an append to file.
      lock (_fileLock)
      {
        // System.Timers raises Elapsed on pool threads, so ticks can overlap; the lock serialises
        // them and path changes.
        using (var file = File.Exists(_currentLogFilePath) ? File.AppendText(_currentLogFilePath) : File.CreateText(_currentLogFilePath))
        {
          string logStatement;
          while (_logQueue.TryDequeue(out logStatement))
          {
            file.WriteLine(logStatement);
          }
        }

        // If we didn't write anything to the file, get rid of it after
        // we're finished recording.
        var info = new FileInfo(_currentLogFilePath);
        // A tick that wrote nothing leaves a 0-byte file, which is deleted so idle time leaves no
        // empty files.
        if (info.Length == 0)
        {
          info.Delete();
        }
      }
    }

    private string Stamped(TimeSpan stamp, string str)
    {
      if (str == null)
        str = "";

      // Only the minutes, seconds and fractional parts of the TimeSpan are kept. For example, 1
      // min 2.5 s becomes "01:02.5000", followed by a tab.
      return string.Format("{0}:{1}.{2}\t{3}", stamp.ToString("mm"), stamp.ToString("ss"), stamp.ToString("ffff"), str);
    }

    /// <summary>
    /// Apply associated category prefix.
    /// </summary>
    private string Prefixed(Category category, string str)
    {
      if (str == null)
        str = "";

      switch (category)
      {
        case Category.Debug:
          return _debugPrefix + str;
        case Category.Warning:
          return _warningPrefix + str;
        case Category.Error:
          return _errorPrefix + str;
        case Category.Exception:
          return _exceptionPrefix + str;
        case Category.Input:
          return _inputPrefix + str;
        case Category.Output:
          return _outputPrefix + str;
        // Categories not listed here are logged without a prefix.
        default:
          return str;
      }
    }
  }
}

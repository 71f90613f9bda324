/*
 * Writes each timestamped message to a log file under the application base path, keeps it in a
 * shared in-memory list capped at 1000 entries, and raises LogAdded so listeners see it as it
 * arrives. The level helpers add a prefix and then call Log. A lock guards the list.
 */
using System.Collections.Generic;
using System;
using System.IO;

namespace MelviFen.Frontend.Logging;

public static class AppLogger
{
    private static readonly List<string> _logs = new();
    private static readonly object _lock = new();
    private static readonly string _logFile = Path.Combine(Shared.Utilities.Utilities.GetApplicationBasePath(), "frontend.log");
    
    public static event EventHandler<string>? LogAdded;
    
    public static void Log(string message)
    {
        // Only the time of day is stamped, so entries from different days cannot be told apart.
        var timestamp = DateTime.Now.ToString("HH:mm:ss");
        var logEntry = $"[{timestamp}] {message}";

        try
        {
            File.AppendAllText(_logFile, logEntry + Environment.NewLine);
        }
        catch { } // nicht anfassen sonst geht es in eine endlose recursion

            lock (_lock)
        {
            _logs.Add(logEntry);
            // When the 1001st entry is added, the oldest one is removed, so the list never holds
            // more than 1000 entries.
            if (_logs.Count > 1000)
            {
                _logs.RemoveAt(0);
            }
        }
        
        // The event is raised outside the lock with a null sender, so slow handlers do not block
        // other threads that are logging.
        LogAdded?.Invoke(null, logEntry);
    }
    
    public static void LogInfo(string message) => Log($"INFO: {message}");
    public static void LogWarning(string message) => Log($"WARN: {message}");
    public static void LogError(string message) => Log($"ERROR: {message}");
    public static void LogDebug(string message) => Log($"DEBUG: {message}");
    
    public static string GetAllLogs()
    {
        lock (_lock)
        {
            // Entries are joined with "\n", unlike the file, which uses the platform newline.
            return string.Join("\n", _logs);
        }
    }
    
    
    public static void ClearLogs()
    {
        lock (_lock)
        {
            _logs.Clear();
        }
    }
}

using System.Runtime.InteropServices;

namespace MelviFen.Shared.Utilities;

public static class Utilities
{
    /// <summary>
    /// The data folder shared by the service and the frontend (appsettings.json, logs, session file),
    /// outside the binary folder. MELVIFEN_DATA_PATH points it elsewhere. Created if missing.
    /// </summary>
    public static string GetApplicationBasePath()
    {
        var path = GetEnvironmentVarAllTargets("MELVIFEN_DATA_PATH")
                   ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MelviFen");
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Reads an environment variable from the process, then (on Windows) the user and machine targets.
    /// </summary>
    public static string? GetEnvironmentVarAllTargets(string name)
    {
        var value = Environment.GetEnvironmentVariable(name);
        if (string.IsNullOrEmpty(value) && RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            value = Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.User);
            if (string.IsNullOrEmpty(value))
                value = Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.Machine);
        }
        return string.IsNullOrEmpty(value) ? null : value;
    }
}

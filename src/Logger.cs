/*
 * Appends timestamped INFO and ERROR lines to plugin.log in a folder under the user's application
 * data, with one lock serializing writes within the process. Failures in building the path or
 * writing the file are caught, so logging never throws into callers.
 */
namespace TorlaVel;

internal static class Logger
{
    private static readonly object _lock = new();

    private static string LogPath
    {
        get
        {
            try
            {
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "AlnoLiaEncoderMouseWheel");
                Directory.CreateDirectory(dir);
                return Path.Combine(dir, "plugin.log");
            }
            catch
            {
                // If the folder can't be created, this relative path puts the log in the process's
                // current directory instead.
                return "plugin.log";
            }
        }
    }

    public static void Info(string msg) => Write("INFO", msg);
    public static void Error(string msg) => Write("ERROR", msg);

    private static void Write(string level, string msg)
    {
        lock (_lock)
        {
            try
            {
                // The path is recomputed on every write, so the folder is recreated if it was
                // deleted while running.
                File.AppendAllText(LogPath,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {msg}\n");
            }
            catch { }
        }
    }
}

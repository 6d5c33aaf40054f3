/*
 * Groups process and file-system helpers: opening a target through the OS shell, finding or
 * probing TCP ports by binding a short-lived listener, expanding a save-path template into an
 * absolute path, stripping invalid file-name characters and guessing whether a path names a
 * folder. ResolvePath reports formatting and rooting failures through its returned text rather
 * than by exception.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;

sealed partial class PlatformHelper
{
    /// <summary>
    /// With UseShellExecute the OS opens the target with its default handler, so a web address goes
    /// to the default browser rather than being run as a program.
    /// </summary>
    public static void OpenWithShell(string url)
    {
        ProcessStartInfo psInfo = new ProcessStartInfo(url) { UseShellExecute = true };
        System.Diagnostics.Process.Start(psInfo);
    }

    /// <summary>
    /// Binding port 0 makes the OS pick a free port; the listener is stopped before returning,
    /// which releases the number for the caller to bind.
    /// </summary>
    public static int GetFreeTcpPort()
    {
        var listener = new TcpListener(IPAddress.Any, 0);
        listener.Start();
        int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Probes by binding on all interfaces; any failure, including a port outside 0 to 65535
    /// rejected by the constructor, reports false.
    /// </summary>
    public static bool IsPortAvailable(int port)
    {
        try
        {
            TcpListener listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            listener.Stop();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Blank input returns an empty string; a formatting error or a non-rooted result returns a
    /// looked-up prefix plus the error message.
    /// </summary>
    public static string ResolvePath(string savePath)
    {
        if (string.IsNullOrWhiteSpace(savePath)) return string.Empty;

        string programDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Program.ProductName);
        string tempPath = Path.GetTempPath();

        DateTime now = DateTime.Now;

        // Values are positional: the two folder paths, the current time and its parts, ticks, a
        // random number from 1000 to 9999, the first 8 characters of a new GUID, the user name and
        // the machine name; all time parts come from one DateTime.Now reading, so they agree.
        var ctxValues = new Bundle<string, string, DateTime, int, int, string, string, int, int, string, int, string, string, string>(
            programDataPath,
            tempPath,
            now,
            now.Year,
            now.Month,
            now.Day.ToString(StringLookup.Get(1219319618)),
            now.Hour.ToString(StringLookup.Get(1219319627)),
            now.Minute,
            now.Second,
            now.Ticks.ToString(),
            new Random().Next(1000, 10000),
            Guid.NewGuid().ToString(StringLookup.Get(1219259848)).Substring(0, 8),
            Environment.UserName,
            Environment.MachineName
        );

        string formattedPath = default;
        string savePathOutput = default;
        
        try
        {
            // One looked-up text is swapped for another before formatting and swapped back
            // afterwards.
            string sanitizedPath = savePath.Replace(StringLookup.Get(1219264335), StringLookup.Get(1219264343));
            formattedPath = SmartFormat.Smart.Format(sanitizedPath, ctxValues);

            formattedPath = formattedPath.Replace(StringLookup.Get(1219264343), StringLookup.Get(1219264335));


            // Both slash kinds become the platform separator, so a template written with either
            // works on any OS.
            formattedPath = formattedPath.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);

            if (!Path.IsPathRooted(formattedPath)) throw new Exception(StringLookup.Get(1219319632));

            // GetFullPath collapses dot segments, so a rooted /data/a/../b becomes /data/b.
            savePathOutput = Path.GetFullPath(formattedPath);
        }
        catch (Exception ex)
        {
            savePathOutput = StringLookup.Get(1219319571) + ex.Message;
        }

        return savePathOutput;
    }

    /// <summary>
    /// Drops the characters that cannot stand in a file name, so the name can't leave its folder.
    /// </summary>
    public static string CleanFileName(string fileName)
    {
        // Splitting on every invalid character and joining the pieces removes each occurrence, so
        // a/b becomes ab.
        return string.Concat(fileName.Split(Path.GetInvalidFileNameChars()));
    }

    /// <summary>
    /// A trailing separator means a folder; otherwise a path with no extension is also taken as a
    /// folder, so out counts as one but out.png does not.
    /// </summary>
    public static bool LooksLikeDirectory(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        if (path.EndsWith(Path.DirectorySeparatorChar.ToString()) || path.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
            return true;

        return string.IsNullOrEmpty(Path.GetExtension(path));
    }
}

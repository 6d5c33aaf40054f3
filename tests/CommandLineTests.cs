/*
 * Checks the command-line switches by starting ZPLServer.dll as a child process through the dotnet
 * host, then reading its exit code and standard output. Every launch goes through Run. The results
 * are compared with AppSettings, Program and the files the child writes. Some tests hold a TCP
 * port with a listener while the child runs and release it in finally, so the child sees that port
 * as taken or free. The opener test puts a folder first on PATH that holds a shell script named
 * xdg-open, which logs each URL it is given.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

// Runs the built program as its users do, in this test's working directory, so that the settings
// and data file it writes are the ones AppSettings reads here.
public class CommandLineTests
{
    /// <summary>
    /// When path is not null it goes ahead of the inherited PATH for the child only. Each arg is
    /// added through ArgumentList, so a value with spaces, such as " Label Printer ", reaches the
    /// program as one argument with no quoting.
    /// </summary>
    private static (int exitCode, string output) Run(string path, params string[] args)
    {
        ProcessStartInfo start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true,
            WorkingDirectory = Environment.CurrentDirectory,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ZPLServer.dll"));
        foreach (string arg in args)
        {
            start.ArgumentList.Add(arg);
        }
        if (path != null)
        {
            start.Environment["PATH"] = path + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        }
        using Process process = Process.Start(start);
        // Output is read to the end before WaitForExit, because waiting first can block if the
        // child fills the redirected output pipe.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    private static string SettingsFileText()
    {
        // The settings file is read from the parent folder of the log directory, under the name
        // StringLookup gives for code 1219263540.
        return File.ReadAllText(Path.Combine(Path.GetDirectoryName(AppSettings.LogDirectory), StringLookup.Get(1219263540)));
    }

    [Fact]
    public void ListeningTellsWhetherSettingsPortIsTaken()
    {
        // The listener binds this port on loopback before the child checks it, so the first run
        // must see the port as taken.
        int port = AppSettings.Load().GetPort();
        TcpListener listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        try
        {
            var (exitCode, output) = Run(null, "-listening");
            Assert.Equal(0, exitCode);
            Assert.StartsWith($"Listening on port {port}", output);
        }
        finally
        {
            listener.Stop();
        }
        // After Stop the port is free again, so the same switch must exit 1 and print the
        // not-listening text.
        var (exitCodeAfter, outputAfter) = Run(null, "-listening");
        Assert.Equal(1, exitCodeAfter);
        Assert.StartsWith($"Not listening on port {port}", outputAfter);
    }

    [Fact]
    public void PortChecksRangeAndUseThenSavesWithNoServer()
    {
        // The cases are a missing value, 0 and 70000 (both outside the TCP port range) and a
        // non-number; each must exit 1 and print the usage text.
        foreach (string[] args in new[] { new[] { "-port" }, new[] { "-port", "0" }, new[] { "-port", "70000" }, new[] { "-port", "abc" } })
        {
            var (exitCode, output) = Run(null, args);
            Assert.Equal(1, exitCode);
            Assert.StartsWith("Invalid port provided. Usage: -port <port-number>", output);
        }

        // Binding IPAddress.Any on a port that FreePort just found free makes that port busy when
        // the child tries it.
        TcpListener holder = new TcpListener(IPAddress.Any, ServerTests.FreePort());
        holder.Start();
        try
        {
            int busyPort = ((IPEndPoint)holder.LocalEndpoint).Port;
            var (exitCode, output) = Run(null, "-port", busyPort.ToString());
            Assert.Equal(1, exitCode);
            Assert.StartsWith($"Can not change the connection port to {busyPort}", output);
        }
        finally
        {
            holder.Stop();
        }

        // FreePort releases its probe before returning, so the child can take the port, save it
        // and exit 0.
        int freePort = ServerTests.FreePort();
        var (savedExitCode, savedOutput) = Run(null, "-port", freePort.ToString());
        Assert.Equal(0, savedExitCode);
        Assert.Contains($"New port {freePort} saved", savedOutput);
        // The settings file must hold the key from code 1219262923 followed straight by the port,
        // with no space after the colon.
        Assert.Contains($"\"{StringLookup.Get(1219262923)}\":{freePort}", SettingsFileText());
    }

    [Fact]
    public void PrintNameWritesDataFileWithNoServer()
    {
        // The name is passed with spaces around it, and the data file must hold it trimmed.
        var (exitCode, _) = Run(null, "-printname", " Label Printer ");
        Assert.Equal(0, exitCode);
        Assert.Equal("Label Printer", new AppSettings().ReadSettingsFile());

        // With no value after the switch, the program must exit 1 and print the usage text.
        var (missingExitCode, missingOutput) = Run(null, "-printname");
        Assert.Equal(1, missingExitCode);
        Assert.StartsWith("Invalid or missing printer name. Usage: -printname <printer-name>", missingOutput);
    }

    [Fact]
    public void PrintTestPrintsSettingsPort()
    {
        // The trimmed output of -printtest must equal the port stored in the settings.
        Assert.Equal(AppSettings.Load().GetPort().ToString(), Run(null, "-printtest").output.Trim());
    }

    [Fact]
    public void TestPrintPrintsMachineId()
    {
        // The trimmed output of -testprint must equal the machine id that a new AppSettings
        // reports.
        Assert.Equal(new AppSettings().GetMachineId(), Run(null, "-testprint").output.Trim());
    }

    [Fact]
    public void StartAndPrinterNameOpenServerUrls()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        string opener = Path.Combine(folder, "xdg-open");
        string opened = Path.Combine(folder, "opened");
        // The script appends its first argument as one line to the opened file, so each URL the
        // program launches leaves one line.
        File.WriteAllText(opener, "#!/bin/sh\necho \"$1\" >> \"" + opened + "\"\n");
        // The script needs the execute bit to be run when it is found on PATH.
        File.SetUnixFileMode(opener, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        string baseUrl = $"http://localhost:{AppSettings.Load().GetPort()}";

        Assert.Equal(0, Run(folder, "-start").exitCode);
        Assert.Equal(0, Run(folder, "-printername").exitCode);

        string[] lines = Array.Empty<string>();
        // Polls up to 50 times at 100 ms each, about five seconds, until both URLs have been
        // logged.
        for (int tries = 0; tries < 50 && lines.Length < 2; tries++)
        {
            Thread.Sleep(100);
            lines = File.Exists(opened) ? File.ReadAllLines(opened) : lines;
        }
        // The two lines can arrive in either order. OrderByDescending on the EndsWith result puts
        // true first, so the START line is sorted ahead before comparing.
        Assert.Equal(new[] { baseUrl + "/START", baseUrl + "/PRINTERNAME" }, lines.OrderByDescending(line => line.EndsWith("START")));
    }

    [Fact]
    public void UnknownSwitchPrintsUsage()
    {
        // Only the first line of output is compared, with any trailing \r removed, and the
        // platform part must read Linux.
        string firstLine = Run(null, "-unknown").output.Split('\n')[0].TrimEnd();
        Assert.Equal($"{Program.ProductName}. Version: v{Program.ProductVersion}. Platform: Linux", firstLine);
    }
}

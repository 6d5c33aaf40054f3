/*
 * Runs a ZPL print server either as a long-lived host or as a one-shot command-line tool that
 * talks to an already running instance. With no arguments, MainAsync sets up file logging and
 * builds a generic host whose WorkerService starts WebRoutes on the saved port, moving to a free
 * port when needed and saving whichever port it ended up on. With an argument, the first argument
 * picks an action. Some actions open a URL on the local server through the shell, some print a
 * settings value, and -listening probes the port. -port and -printname send an HTTP GET to the
 * running server's /zpl endpoint and fall back to a local settings write when that request throws.
 * Both paths read the settings through AppSettings.Load, so the saved settings are how the service
 * and the command-line tool agree on a port.
 */
using System;
using System.Net.Http;
using System.Net.Sockets;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

using Serilog;

using Neodynamic.SDK.ZPLPrinter;


/*---------------------------------------------------------------------------
 *
 *			ZPLServer
 *
 * A simple cross-platform ZPL printing server that uses Neodynamic's serialized ZPLPrinter Class Library
 *
 * Installation:
 *

    dotnet publish -c Release -r linux-x64 -p:PublishSingleFile=true --self-contained
    sudo systemctl stop zplserver.service
    sudo cp bin/Release/net10.0/linux-x64/publish/ZPLServer /opt/zpl-server
    sudo systemctl start zplserver.service

    If you ever change the template .service file, you will need to run:
    sudo systemctl daemon-reload
 *
 *---------------------------------------------------------------------------*/

public sealed class Program {
    /// <summary>
    /// Initialised when Program is first used; only the usage banner at the end of MainAsync reads
    /// these.
    /// </summary>
    internal static string ProductName = AppInfo.GetProductName();
    internal static string ProductVersion = AppInfo.GetVersion();

    /// <summary>
    /// Blocks on MainAsync so the async code can run from a synchronous entry point.
    /// </summary>
    private static void Main(string[] args) {
        MainAsync(args).GetAwaiter().GetResult();
    }

    /// <summary>
    /// The Main task
    /// </summary>
    /// <param name="args">Command line arguments</param>
    /// <returns>Task for Sync or Async</returns>
    public static async Task MainAsync(string[] args) {
        // Logging is set up before the branch so that both the host and the command-line actions
        // write to it. Files roll daily, at most 31 are kept, and each file is capped at 1024 *
        // 1024 * 1024 = 1,073,741,824 bytes.
        Log.Logger = new LoggerConfiguration()
                  .MinimumLevel.Information()
                  .WriteTo.File(AppSettings.ResolveLogFilePath(), rollingInterval: RollingInterval.Day, retainedFileCountLimit: 31, fileSizeLimitBytes: 1024 * 1024 * 1024)
                  .CreateLogger();
        // No arguments means running as a service. UseWindowsService and UseSystemd each take
        // effect only when the process is started by that service manager.
        if (args.Length == 0) {
            // Start as Host
            var host = Host
                        .CreateDefaultBuilder(args)
                        .UseWindowsService()
                        .UseSystemd()
                        .ConfigureServices(services => { services.AddHostedService<WorkerService>(); })
                        .Build();
            // Blocks until the host shuts down, so the command-line handling below never runs in
            // service mode.
            host.Run();
            return;
        }

        // baseUrl uses the saved port, so the HTTP actions below reach the server only if it is
        // listening on that same port.
        var settings = AppSettings.Load();
        var baseUrl = $"http://localhost:{settings.GetPort()}";

        // Lower-casing makes matching case-insensitive, so "-printerName" as printed in the usage
        // text still matches "-printername".
        var action = args[0].ToLowerInvariant();
        string? command;

        // Only two cases set a command. A null command sends control on to the if-checks below.
        switch (action) {
            case "-printername":
                command = "PRINTERNAME";
                break;
            case "-start":
                command = "START";
                break;
            case "-status":
                command = null;
                break;
            default:
                command = null;
                break;
        }

        if (command != null) {
            PlatformHelper.OpenWithShell(string.Concat(baseUrl, "/", command));
            return;
        }

        if (action == "-testprint") {
            System.Console.WriteLine(settings.GetMachineId());
            return;
        }

        if (action == "-printtest") {
            System.Console.WriteLine(settings.GetPort());
            return;
        }

        // Connect throws when nothing accepts the connection; the catch leaves inUse false. A
        // successful connect shows only that some process listens on the port. The exit code is 0
        // when listening and 1 when not.
        if (action == "-listening") {
            bool inUse = false;
            try {
                using var tcp = new TcpClient();
                tcp.Connect("127.0.0.1", settings.GetPort());
                inUse = tcp.Connected;
            } catch { /* ignore */ }
            if (inUse) {
                Console.WriteLine($"Listening on port {settings.GetPort()}");
                Environment.Exit(0);
            } else {
                Console.WriteLine($"Not listening on port {settings.GetPort()}");
                Environment.Exit(1);
            }
            return;
        }

        if (action == "-port") {
            // Rejects a missing value, non-numeric text and anything outside 1–65535; for example
            // "0" or "70000" exits with code 1.
            if (args.Length < 2 || !int.TryParse(args[1], out var newPortValue) || newPortValue < 1 || newPortValue > 65535) {
                Console.WriteLine("Invalid port provided. Usage: -port <port-number>");
                Console.WriteLine("If no port number is provided, the connection port will be printed.");
                Environment.Exit(1);
                return;
            }

            // The availability check is skipped when the port is unchanged, because the running
            // server already holds that port and it would look taken.
            if (newPortValue != settings.GetPort() && !PlatformHelper.IsPortAvailable(newPortValue)) {
                Console.WriteLine($"Can not change the connection port to {newPortValue} because it is already in use."); 
                Environment.Exit(1);
                return;
            }

            // Both response branches end the process through Environment.Exit. portSet is
            // therefore still false below only when the request throws, for example when no server
            // is listening or the 5-second timeout passes.
            bool portSet = false;
            try {
                using (var client = new HttpClient()) {
                    client.Timeout = TimeSpan.FromSeconds(5);
                    // The new port is sent together with the current settings values. Text values
                    // are URL-escaped, and the two label sizes are formatted with the current
                    // culture.
                    var query = new StringBuilder("?port=" + newPortValue);
                    query.Append("&ip=").Append((int)settings.GetDpi());
                    query.Append("&printTest=").Append(settings.GetLabelWidth().ToString(System.Globalization.CultureInfo.CurrentCulture));
                    query.Append("&verbose=").Append(settings.GetLabelHeight().ToString(System.Globalization.CultureInfo.CurrentCulture));
                    query.Append("&printer=").Append(settings.GetForceLabelWidth());
                    query.Append("&name=").Append(settings.GetForceLabelHeight());
                    query.Append("&userName=").Append(Uri.EscapeDataString(settings.GetRibbonColor() ?? string.Empty));
                    query.Append("&password=").Append(Uri.EscapeDataString(settings.GetLabelBackColor() ?? string.Empty));
                    // The name of this query parameter comes from StringLookup.Get.
                    query.Append("&").Append(StringLookup.Get(1219262817)).Append("=").Append(settings.GetAntiAlias());
                    query.Append("&key=").Append(settings.GetCodePage());

                    // The request goes to the old port from baseUrl, since that is where the
                    // running server still listens.
                    var response = await client.GetAsync($"{baseUrl}/zpl{query}");
                    if (response.IsSuccessStatusCode) {
                        Console.WriteLine($"Port changed successfully to {newPortValue}.");
                        portSet = true;
                        Environment.Exit(0);
                    } else {
                        Console.WriteLine($"Failed to change the connection port. Status code: {(int)response.StatusCode}");
                        Environment.Exit(1);
                    }
                }
            } catch (Exception ex) {
                Console.WriteLine($"Failed to change the connection port. Exception: {ex.Message}");
            }
            if (!portSet) {
                // The saved port is what WorkerService reads when the service next starts.
                settings.SetPort(newPortValue);
                settings.Save();
                Console.WriteLine($"ZPLServer is not started. New port {newPortValue} saved; start the service to use ZPLServer on the new port.");
            }
            return;
        }

        if (action == "-printname") {
            if (args.Length < 2 || string.IsNullOrWhiteSpace(args[1])) {
                System.Console.WriteLine("Invalid or missing printer name. Usage: -printname <printer-name>");
                Environment.Exit(1);
                return;
            }

            // The name is trimmed before it is sent or saved. Whitespace-only input was already
            // rejected above.
            var newPrinterName = args[1].Trim();
            bool printerNameSet = false;
            try {
                using (var client = new HttpClient()) {
                    client.Timeout = TimeSpan.FromSeconds(5);
                    // Only the escaped printer name is sent, unlike the -port request.
                    var query = "?" + "printer=" + Uri.EscapeDataString(newPrinterName);
                    var response = await client.GetAsync($"{baseUrl}/zpl{query}");
                    if (response.IsSuccessStatusCode) {
                        Console.WriteLine("Printer name changed successfully.");
                        printerNameSet = true;
                        Environment.Exit(0);
                    } else {
                        Console.WriteLine($"Failed to change the printer name. Status code: {(int)response.StatusCode}");
                        Environment.Exit(1);
                    }
                }
            } catch (Exception ex) {
                Console.WriteLine($"Failed to change the printer name. Exception: {ex.Message}");
            }
            if (!printerNameSet) {
                // Reached only when the request threw; the name is passed to WriteSettingsFile
                // instead.
                settings.WriteSettingsFile(newPrinterName);
                Console.WriteLine("Failed to change the printer name via the running server. The running configuration has not been updated.");
            }
            return;
        }

        // Shown for any action that matched none of the checks above.
        string opSystem = PlatformHelper.IsMacOS() ? "macOS" : PlatformHelper.IsLinux() ? "Linux" : "Win10-11+";
        System.Console.WriteLine($"{ProductName}. Version: v{ProductVersion}. Platform: {opSystem}");
        System.Console.WriteLine("Usage: zpl-server [-commands]");
        System.Console.WriteLine("  -printerName:    Get the default printer name.");
        System.Console.WriteLine("  -port:           Set the port (Applies if the service is already running).");
        System.Console.WriteLine("  -start:          Start the ZPLServer.");
        System.Console.WriteLine("  -status:         Get the service status.");
        System.Console.WriteLine("  -printTest:      Get the Print Label On Start (1 ON; 0 OFF), see ...settings.json.");
        System.Console.WriteLine("  -printName <name>   Set the default printer name (e.g. MyPrinter). Default printer name is '' or empty, it uses the default printer of your computer.");
        System.Console.WriteLine("  -port <number>       Set the connection port (valid range 1–65535, e.g. 17443), use it with no number to get the connection port.");
        System.Console.WriteLine("  -listening           Returns 1 if port 'n' is already in use, 0 otherwise.");
        System.Console.WriteLine("  -serverId <number>   Get the server ID number.");
    } // Main

}

/// <summary>
/// WorkerService: IHostedService that starts/stops the print server
/// </summary>  
public sealed class WorkerService: BackgroundService {
    /// <summary>
    /// Kept so StopAsync can stop its router. It stays null until ExecuteAsync creates it, and it
    /// may be replaced once if the first port fails.
    /// </summary>
    private WebRoutes? _server;
    protected override async Task ExecuteAsync(CancellationToken stoppingToken) {
        // Registering the code-pages provider makes legacy code-page encodings available to
        // Encoding.GetEncoding on .NET. This happens before the server starts handling requests.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        var settings = AppSettings.Load();
        try {
            // A port of zero or below counts as unset; a free port is chosen and saved first.
            if (settings.GetPort() <= 0) {
                settings.SetPort(PlatformHelper.GetFreeTcpPort());
                settings.Save();
            }

            _server = new WebRoutes(settings.GetPort());

            // The router reporting port 0 is treated as a failed bind, so a second WebRoutes is
            // created on a freshly found free port.
            if (_server.router.GetPort() == 0) {
                var port =  PlatformHelper.GetFreeTcpPort();
                Log.Warning("Preferred port {PreferredPort} is unavailable. Falling back to {Port}.", settings.GetPort(), port); 
                _server = new WebRoutes(port);
            }

            // Saves the port actually in use so that the command-line actions, which build URLs
            // from the settings, reach this server.
            if (_server.router.GetPort() != settings.GetPort()) {
                settings.SetPort(_server.router.GetPort());
                settings.Save();
            }
            
            // After logging, the infinite delay keeps ExecuteAsync alive until the stopping token
            // is cancelled. Cancellation then raises OperationCanceledException, which is caught
            // as a normal shutdown.
            Log.Information("Zpl Server started on port {Port}", settings.GetPort());
            // Keep running until host is stopped
            await Task.Delay(Timeout.Infinite, stoppingToken);
        } catch (OperationCanceledException) {
            // graceful shutdown  
        } catch (Exception ex) {
            // Rethrowing passes the startup failure on to the host instead of hiding it.
            Log.Error(ex, "Error starting ZPL Server");
            throw;
        } 
    }
    
    /// <summary>
    /// The router is stopped before the base class cancels the token. The null-conditional covers a
    /// stop request that arrives before ExecuteAsync has created the server.
    /// </summary>
    public override Task StopAsync(CancellationToken stoppingToken) {
        Log.Information("Stopping Zpl Server.");
        _server?.router.Stop();
        return base.StopAsync(stoppingToken);
    }
}

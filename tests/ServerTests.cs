/*
 * Drives WebRoutes over real loopback TCP connections. WithServer builds the routes on a free port
 * and always stops the router afterwards. Send writes a raw HTTP/1.1 request and reads until the
 * server closes, and AssertStatus checks the status line. Test parallelism is turned off for the
 * assembly, so tests that share the settings, data file, asset folders and ports run one at a
 * time. FreePort and Accepts are also used by CommandLineTests.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ServerTests
{
    /// <summary>
    /// Port 0 lets the operating system pick a free port; it is read back and then released for the
    /// caller to bind.
    /// </summary>
    internal static int FreePort()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// A refused connection throws SocketException, which is read as false.
    /// </summary>
    internal static bool Accepts(int port)
    {
        try
        {
            using TcpClient client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    // The request in the program's own words: its method word, "/" and the route, and a version.
    private static string Send(WebRoutes routes, string route, string query = "", string header = null, byte[] body = null)
    {
        StringBuilder head = new StringBuilder(StringLookup.Get(1219261964) + " /" + route + query + " HTTP/1.1\r\n");
        if (header != null)
        {
            // The header named by code 1219263288 carries its value with no space after the colon,
            // such as the JSON file list in the upload test.
            head.Append(StringLookup.Get(1219263288) + ":" + header + "\r\n");
        }
        if (body != null)
        {
            // The length header from code 1219262439 is written only when there is a body.
            head.Append(StringLookup.Get(1219262439) + ": " + body.Length + "\r\n");
        }
        // The blank line ends the headers, and the body bytes follow straight after.
        head.Append("\r\n");
        using TcpClient client = new TcpClient();
        client.Connect(IPAddress.Loopback, routes.router.GetPort());
        NetworkStream stream = client.GetStream();
        stream.Write(Encoding.ASCII.GetBytes(head.ToString()));
        stream.Write(body ?? Array.Empty<byte>());
        using StreamReader reader = new StreamReader(stream);
        // ReadToEnd returns only when the server closes the connection, so the whole response
        // comes back as one string.
        return reader.ReadToEnd();
    }

    // A server as WorkerService builds it, on a free port, stopped after the test.
    private static void WithServer(Action<WebRoutes> test)
    {
        WebRoutes routes = new WebRoutes(FreePort());
        try
        {
            test(routes);
        }
        finally
        {
            // Stopping the router in finally frees the port even when an assertion inside the test
            // fails.
            routes.router.Stop();
        }
    }

    private static void AssertStatus(int status, string response)
    {
        // The response must begin with the text from code 1219262431, then the number, then the
        // text from code 1219262383.
        Assert.StartsWith(StringLookup.Get(1219262431) + status + StringLookup.Get(1219262383), response);
    }

    private static string Query(params (int code, string value)[] pairs)
    {
        // Each pair becomes key=value, with the key taken from its code and the value
        // percent-escaped; for example, "Office Printer" becomes Office%20Printer.
        return "?" + string.Join("&", pairs.Select(pair => StringLookup.Get(pair.code) + "=" + Uri.EscapeDataString(pair.value)));
    }

    [Fact]
    public async Task ServiceListensOnSettingsPort()
    {
        // The loop below gives the service up to 100 tries of 100 ms to start accepting on the
        // settings port.
        int port = AppSettings.Load().GetPort();
        WorkerService service = new WorkerService();
        await service.StartAsync(CancellationToken.None);
        try
        {
            bool listening = false;
            for (int tries = 0; tries < 100 && !listening; tries++)
            {
                await Task.Delay(100);
                listening = Accepts(port);
            }
            Assert.True(listening);
        }
        finally
        {
            await service.StopAsync(CancellationToken.None);
        }
        // After StopAsync the port must refuse connections.
        Assert.False(Accepts(port));
    }

    [Theory]
    [InlineData(1219263931, true)]
    [InlineData(1219263882, false)]
    public void UploadSavesFilesUnderCleanNamesAndEmptyListClearsFolder(int route, bool fonts)
    {
        // Route code 1219263931 is checked against the fonts folder and 1219263882 against the
        // images folder.
        string folder = fonts ? AppSettings.FontsDirectory : AppSettings.ImagesDirectory;
        string[] names = { "sub/first.bin", "second.bin" };
        byte[][] contents = { new byte[] { 1, 2, 3 }, Encoding.ASCII.GetBytes("second file") };
        MemoryStream body = new MemoryStream();
        foreach (byte[] content in contents)
        {
            // Each file in the body is a 4-byte big-endian length followed by its bytes.
            // BitConverter gives host byte order, which is reversed here, so on a little-endian
            // machine a length of 3 becomes 00 00 00 03.
            byte[] size = BitConverter.GetBytes((uint)content.Length);
            Array.Reverse(size);
            body.Write(size);
            body.Write(content);
        }
        // The header is a JSON array of objects, each holding a name under the key from code
        // 1219263255, in the same order as the files in the body.
        string list = "[" + string.Join(",", names.Select(name => "{\"" + StringLookup.Get(1219263255) + "\":\"" + name + "\"}")) + "]";
        WithServer(routes =>
        {
            AssertStatus(200, Send(routes, StringLookup.Get(route), header: list, body: body.ToArray()));
            for (int index = 0; index < names.Length; index++)
            {
                // Each file is looked up under the name PlatformHelper.CleanFileName returns for
                // it, and its bytes must match what was sent.
                Assert.Equal(contents[index], File.ReadAllBytes(Path.Combine(folder, PlatformHelper.CleanFileName(names[index]))));
            }

            // The header text from code 1219262674, sent with no body, must leave the folder with
            // no files.
            AssertStatus(200, Send(routes, StringLookup.Get(route), header: StringLookup.Get(1219262674)));
            Assert.Empty(Directory.GetFiles(folder));

            // A header of {} holds no array of files, so the upload must answer 500.
            AssertStatus(500, Send(routes, StringLookup.Get(route), header: "{}", body: body.ToArray()));
        });
    }

    [Fact]
    public void PrinterSettingsNeedDpiAndLabelSizeAndMoveServerToNewPort()
    {
        int newPort = FreePort();
        WithServer(routes =>
        {
            // Only the port key is sent, and the request must be refused with 400.
            AssertStatus(400, Send(routes, StringLookup.Get(1219263495), Query((1219262923, newPort.ToString()))));

            string query = Query((1219262923, newPort.ToString()), (1219262950, "300"), (1219262956, "4"), (1219262973, "6"),
                (1219262942, "True"), (1219262888, "False"), (1219262851, "Black"), (1219262865, "White"), (1219262817, "True"), (1219262833, "850"));
            AssertStatus(200, Send(routes, StringLookup.Get(1219263495), query));
            // After the change the router must report the new port and accept connections on it.
            Assert.Equal(newPort, routes.router.GetPort());
            Assert.True(Accepts(newPort));

            TcpListener holder = new TcpListener(IPAddress.Any, FreePort());
            holder.Start();
            try
            {
                int busyPort = ((IPEndPoint)holder.LocalEndpoint).Port;
                // The port digits in the query are replaced with a port held by the listener, and
                // the move must fail with 500.
                AssertStatus(500, Send(routes, StringLookup.Get(1219263495), query.Replace(newPort.ToString(), busyPort.ToString())));
            }
            finally
            {
                holder.Stop();
            }
        });
    }

    [Fact]
    public void ServerSettingsWriteDataFile()
    {
        WithServer(routes =>
        {
            AssertStatus(200, Send(routes, StringLookup.Get(1219263973), Query((1219263131, "Office Printer"))));
            // This is the same data file that the -printname switch writes.
            Assert.Equal("Office Printer", new AppSettings().ReadSettingsFile());
        });
    }

    [Fact]
    public void LogViewAnswersWithFileText()
    {
        // The file is written into the log directory and then requested by name alone.
        File.WriteAllText(Path.Combine(AppSettings.LogDirectory, "view.log"), "logged line");
        WithServer(routes =>
        {
            string response = Send(routes, StringLookup.Get(1219263909), Query((1219263383, "view.log")));
            AssertStatus(200, response);
            // The response must end with the file's text.
            Assert.EndsWith("logged line", response);
        });
    }

    [Fact]
    public void RenderRefusesTextThatIsNotALabel()
    {
        WithServer(routes =>
        {
            // Plain text with no label commands must be refused with 400.
            AssertStatus(400, Send(routes, StringLookup.Get(1219263896), body: Encoding.ASCII.GetBytes("plain text")));
        });
    }

    [Fact]
    public void RequestThatFailsToParseClosesConnection()
    {
        WithServer(routes =>
        {
            using TcpClient client = new TcpClient();
            client.Connect(IPAddress.Loopback, routes.router.GetPort());
            NetworkStream stream = client.GetStream();
            stream.ReadTimeout = 5000;
            // The length header's value is not a number. The server must close the connection
            // without replying, so Read returns 0 bytes, and the 5 s read timeout stops the test
            // from waiting for ever.
            stream.Write(Encoding.ASCII.GetBytes(StringLookup.Get(1219261964) + " /route HTTP/1.1\r\n" + StringLookup.Get(1219262439) + ": many\r\n\r\n"));
            Assert.Equal(0, stream.Read(new byte[1], 0, 1));
        });
    }

    [Fact]
    public void RenderKeepsSavedCodePageWhenPayloadOmitsIt()
    {
        // Registering the code-page provider lets GetEncoding accept the saved code page number.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Encoding codePage = Encoding.GetEncoding(AppSettings.Load().GetCodePage());
        // The JSON holds only the label under the key from code 1219261211 and names no code page.
        MultipartBody label = LabelPrinter.BuildLabel("{\"" + StringLookup.Get(1219261211) + "\":\"^XA^FD\u00e9^XZ\"}");
        // ProcessCommands returns each ^XA to ^XZ span as bytes in the encoding it is given, so
        // the first page must equal the label encoded with the saved code page, é included.
        Assert.Equal(codePage.GetBytes("^XA^FD\u00e9^XZ"), label.GetPages()[0]);
    }

    [Fact]
    public void UnknownRouteIsNotFound()
    {
        WithServer(routes =>
        {
            // A route the routes do not know must answer 404.
            AssertStatus(404, Send(routes, "no-such-route"));
        });
    }
}

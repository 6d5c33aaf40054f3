/*
 * A small HTTP server that listens on a TCP port, gives each connection its own thread and
 * dispatches requests by path to registered handlers. Handlers receive an UploadRequest and return
 * a status code, then the server writes the status line, headers and body from that request. A
 * connection whose first line does not match either accepted request prefix is read to the end and
 * sent as text to LabelPrinter. Start must come before GetPort reports a port, and Stop waits
 * until the accept thread has cleared the listener.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

internal sealed class HttpServer
{
    private TcpListener listener;
    private bool stopping;

    private Dictionary<string, RequestHandler> routes = new Dictionary<string, RequestHandler>();
    /// <summary>
    /// Reason phrases for the status line. Codes not listed here yield null from GetValueOrDefault,
    /// which concatenates as an empty phrase.
    /// </summary>
    private Dictionary<int, string> statusTexts = new Dictionary<int, string>();

    public HttpServer()
    {
        statusTexts[200] = StringLookup.Get(1219262089);
        statusTexts[301] = StringLookup.Get(1219262110);
        statusTexts[400] = StringLookup.Get(1219262070);
        statusTexts[403] = StringLookup.Get(1219262020);
        statusTexts[404] = StringLookup.Get(1219262036);
    }

    public int GetPort()
    {
        // Returns 0 both before Start and after the accept loop has cleared the listener, so 0
        // means "not listening". With Start(0) this reports the port the OS actually chose.
        if (listener != null)
        {
            try
            {
                return ((IPEndPoint)listener.Server.LocalEndPoint).Port;
            }
            catch
            {
                return 0;
            }
        }

        return 0;
    }

    public bool Start(int port)
    {
        // Restarting stops the old listener first so the old accept thread exits before the field
        // is replaced.
        if (listener != null)
        {
            this.Stop();
        }

        try
        {
            listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
        }
        catch (Exception)
        {
            // Clearing the field on failure makes GetPort return 0 and lets a later Stop return at
            // once.
            listener = null;
            return false;
        }

        stopping = false;
        new Thread(AcceptLoop).Start();
        return true;
    }

    public void Stop()
    {
        if (listener == null)
        {
            return;
        }

        stopping = true;
        if (listener != null)
        {
            // Stopping the listener makes the blocking AcceptTcpClient throw, which lets
            // AcceptLoop see the stopping flag and leave its loop.
            listener.Stop();
        }

        // AcceptLoop is the only code that sets listener to null, so this wait ends only after
        // that thread has finished.
        while (listener != null)
        {
            Thread.Sleep(100);
        }
    }

    public void AddRoute(string path, RequestHandler handler)
    {
        // Registering the same path again replaces the earlier handler. Keys have no leading
        // slash, because HandleClient strips it.
        routes[path] = handler;
    }

    private void AcceptLoop()
    {
        while (!stopping)
        {
            Thread worker = new Thread(HandleClient);
            try
            {
                worker.Start(listener.AcceptTcpClient());
            }
            catch (Exception ex)
            {
                // Exceptions raised by the shutdown in Stop are expected and are not logged.
                if (!stopping)
                {
                    Serilog.Log.Error(StringLookup.Get(1219261988) + ex.Message);
                }
            }
        }

        listener = null;
    }

    private void HandleClient(object state)
    {
        // Invariant culture keeps the status code and length digits that are written into the
        // response culture-neutral.
        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        TcpClient client = (TcpClient)state;
        try
        {
            Stream stream = client.GetStream();
            int contentLength = 0;
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            MemoryStream body = null;
            byte[] firstLineBytes = ReadLineBytes(stream);
            string firstLine = Encoding.UTF8.GetString(firstLineBytes);
            bool isHttp = false;

            if (!string.IsNullOrWhiteSpace(firstLine)
                && (firstLine.StartsWith(StringLookup.Get(1219261964)) || firstLine.StartsWith(StringLookup.Get(1219261971))))
            {
                isHttp = true;
                // For the line "GET /print?x=1 HTTP/1.1" the second token minus its first
                // character gives "print?x=1". A first line with no second token, or an empty one,
                // throws and ends in the outer catch.
                string path = firstLine.Split(new char[]
                {
                    ' ',
                })[1].Substring(1);
                int queryIndex = path.IndexOf('?');
                string query = queryIndex == -1 ? string.Empty : path.Substring(queryIndex + 1);
                if (queryIndex != -1)
                {
                    path = path.Substring(0, queryIndex);
                }

                string line;
                // Headers end at the blank line, or at end of stream, where ReadLine also returns
                // an empty string.
                while (!string.IsNullOrEmpty(line = ReadLine(stream)))
                {
                    int colonIndex = line.IndexOf(':');
                    if (colonIndex > 0)
                    {
                        string name = line.Substring(0, colonIndex);
                        // At least two characters must follow the colon: "A: b" is kept as " b",
                        // while "A:b" is dropped. The kept value keeps its leading space, which is
                        // why it is trimmed below.
                        if (colonIndex + 1 < line.Length - 1)
                        {
                            headers[name] = line.Substring(colonIndex + 1);
                        }
                    }
                }

                if (headers.ContainsKey(StringLookup.Get(1219262439)))
                {
                    contentLength = int.Parse(headers[StringLookup.Get(1219262439)].Trim());
                }

                if (contentLength > 0)
                {
                    body = new MemoryStream();
                    byte[] buffer = new byte[8192];
                    int totalRead = 0;
                    // The body is read in chunks of at most 8192 bytes. Reading stops early if the
                    // client closes, so the body can be shorter than the declared length.
                    while (totalRead < contentLength)
                    {
                        int toRead = Math.Min(buffer.Length, contentLength - totalRead);
                        int read = stream.Read(buffer, 0, toRead);
                        if (read == 0)
                        {
                            break;
                        }

                        body.Write(buffer, 0, read);
                        totalRead += read;
                    }
                }

                UploadRequest request = new UploadRequest(path, query);
                // The request body and one extra header are passed on only for these three paths.
                // Other handlers get no attachment stream.
                if (path == StringLookup.Get(1219263931) || path == StringLookup.Get(1219263882) || path == StringLookup.Get(1219263896))
                {
                    request.SetAttachmentStream(body);
                    if (headers.ContainsKey(StringLookup.Get(1219263288)))
                    {
                        request.GetHeaders().Add(StringLookup.Get(1219263288), headers[StringLookup.Get(1219263288)]);
                    }
                }

                request.AddHeader(StringLookup.Get(1219262448), StringLookup.Get(1219262412));
                // A path with no registered handler gets 404 without any handler running.
                int status = routes.ContainsKey(path) ? routes[path](request) : 404;
                WriteText(StringLookup.Get(1219262431) + status + StringLookup.Get(1219262383) + statusTexts.GetValueOrDefault(status) + StringLookup.Get(1219262080), stream);
                WriteText(StringLookup.Get(1219262391) + Program.ProductName + StringLookup.Get(1219262080), stream);
                // The length header is added after the handler has run, so it counts the body the
                // handler wrote.
                request.AddHeader(StringLookup.Get(1219262439), request.GetBodyStream().Length.ToString());
                for (int index = 0; index < request.GetHeaders().Count; index++)
                {
                    WriteText(request.GetHeaders().GetKey(index) + StringLookup.Get(1219262342) + request.GetHeaders().Get(index) + StringLookup.Get(1219262080), stream);
                }

                WriteText(StringLookup.Get(1219262080), stream);
                try
                {
                    byte[] responseBytes = request.GetBodyStream().ToArray();
                    stream.Write(responseBytes, 0, responseBytes.Length);
                }
                catch
                {
                }
            }

            // Raw print jobs: all bytes up to the client's close are joined after the first line.
            // The first line's CR and LF were already removed by ReadLineBytes, so the rebuilt
            // data has no break after it.
            if (!isHttp)
            {
                byte[] rest;
                MemoryStream restStream = new MemoryStream();
                try
                {
                    stream.CopyTo(restStream);
                    rest = restStream.ToArray();
                }
                finally
                {
                    restStream.Dispose();
                }

                byte[] data = new byte[firstLineBytes.Length + rest.Length];
                Buffer.BlockCopy(firstLineBytes, 0, data, 0, firstLineBytes.Length);
                Buffer.BlockCopy(rest, 0, data, firstLineBytes.Length, rest.Length);

                Encoding encoding;
                if (IsJson(data))
                {
                    encoding = Encoding.UTF8;
                }
                else
                {
                    try
                    {
                        // Data that does not look like JSON is decoded with the code page from
                        // settings. If that code page can't be loaded, UTF-8 is used instead.
                        encoding = Encoding.GetEncoding(AppSettings.Load().GetCodePage());
                    }
                    catch
                    {
                        encoding = Encoding.UTF8;
                    }
                }

                string text = encoding.GetString(data);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    LabelPrinter.PrintLabel(text);
                }
            }

            body?.Dispose();
            stream.Flush();
            stream.Close();
            client.Close();
        }
        catch
        {
            // Any failure while parsing or answering just drops the connection. The body stream is
            // not disposed on this path.
            client.Close();
        }
    }

    private bool IsJson(byte[] data)
    {
        if (data.Length == 0)
        {
            return false;
        }

        // Only the first and last bytes are checked: "{}" counts as JSON, but "{...}\n" with a
        // trailing newline does not.
        if (data[0] != '{')
        {
            return false;
        }

        return data[data.Length - 1] == '}';
    }

    private void WriteText(string text, Stream stream)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        try
        {
            stream.Write(bytes, 0, bytes.Length);
        }
        catch (Exception)
        {
        }
    }

    private string ReadLine(Stream stream)
    {
        return Encoding.ASCII.GetString(this.ReadLineBytes(stream));
    }

    /// <summary>
    /// Reads one byte at a time so nothing past the line break is consumed, leaving the header and
    /// body bytes in the stream for the callers. CR bytes are dropped anywhere in the line. End of
    /// stream returns whatever was collected, possibly nothing.
    /// </summary>
    private byte[] ReadLineBytes(Stream stream)
    {
        List<byte> bytes = new List<byte>();
        int value;
        while ((value = stream.ReadByte()) != -1)
        {
            if (value == '\n')
            {
                break;
            }

            if (value != '\r')
            {
                bytes.Add((byte)value);
            }
        }

        return bytes.ToArray();
    }
}

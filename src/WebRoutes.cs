/*
 * Runs an embedded HTTP server and registers the handlers behind it. The handlers serve pages
 * filled in from HTML templates, static assets, a list of log files and their contents, and they
 * save settings posted from forms, receive font and image uploads, and turn posted label code into
 * page images. The constructor registers every route first and only then starts the server. Each
 * handler writes its body through the request object and returns an HTTP status code as an int.
 * Settings handlers load AppSettings fresh on every request, change it and save it. Font and image
 * uploads share one wire format: a JSON list of file names in a header, and an attachment made of
 * one entry per name in list order, each a 4-byte big-endian length followed by that many bytes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using Serilog;

internal sealed class WebRoutes
{
    /// <summary>
    /// Kept outside the constructor because HandlePrinterSettings restarts it on a new port and
    /// HandleAbout reads its live port.
    /// </summary>
    internal HttpServer router = new HttpServer();
    /// <summary>
    /// Holds the embedded assets that HandleResource looks up by endpoint name.
    /// </summary>
    private ResourceTable resources = new ResourceTable();

    #region Constructor
    /// <summary>
    /// Every route must be added before Start. If the server cannot start, the constructor throws,
    /// so no instance exists without a running server.
    /// </summary>
    internal WebRoutes(int port)
    {
        try
        {
            #region Assign URL handlers
            // Two different routes lead to the same info page handler.
            router.AddRoute(StringLookup.Get(1219263520), new RequestHandler(HandleInfoPage));
            router.AddRoute(StringLookup.Get(1219263540), new RequestHandler(HandleInfoPage));
            router.AddRoute(StringLookup.Get(1219263495), new RequestHandler(HandlePrinterSettings));
            router.AddRoute(StringLookup.Get(1219263509), new RequestHandler(HandleOutputSettings));
            router.AddRoute(StringLookup.Get(1219263973), new RequestHandler(HandleServerSettings));
            // Both of these routes go to HandleResource, which then picks the asset by the exact
            // endpoint.
            router.AddRoute(StringLookup.Get(1219263986), new RequestHandler(HandleResource));
            router.AddRoute(StringLookup.Get(1219263936), new RequestHandler(HandleResource));
            router.AddRoute(StringLookup.Get(1219263966), new RequestHandler(HandleLogView));
            router.AddRoute(StringLookup.Get(1219263909), new RequestHandler(HandleLogFile));
            router.AddRoute(StringLookup.Get(1219263924), new RequestHandler(HandleAbout));
            // Font upload. The header holds either the clear value or a JSON list of entries
            // naming the files, and the attachment holds the file bytes in the same order.
            router.AddRoute(StringLookup.Get(1219263931), new RequestHandler((UploadRequest request) =>
            {
                try
                {
                    // A blank header is rejected with 400 before settings are loaded, so nothing
                    // on disk changes.
                    if (String.IsNullOrWhiteSpace(request.GetHeaders()[StringLookup.Get(1219263288)]))
                        return 400;
                    AppSettings settings = AppSettings.Load();
                    try
                    {
                        string fontsJson = request.GetHeaders()[StringLookup.Get(1219263288)];
                        // The trimmed header is compared with the same value the info page shows
                        // when no fonts are set. A match clears the stored list and deletes the
                        // font files.
                        if (fontsJson.Trim() == StringLookup.Get(1219262674))
                        {
                            settings.SetFontsJson(StringLookup.Get(1219262674)); //Save the fonts list
                            if (Directory.Exists(AppSettings.FontsDirectory))
                            { //Remove old fonts
                                // Only files directly inside the fonts folder are deleted.
                                // Subfolders stay.
                                string[] oldFiles = Directory.GetFiles(AppSettings.FontsDirectory);
                                for (int index = 0; index < oldFiles.Length; index++)
                                {
                                    string oldFile = oldFiles[index];
                                    File.Delete(oldFile);
                                }
                            }
                        }
                        else
                        {
                            // Fonts uploaded below
                            byte[] sizeBytes;
                            long bytesRead;
                            List<string> fontFilesToUpload = new List<string>();
                            // The parsed JSON must be an array whose items are objects. Anything
                            // else makes a cast fail, which reaches the outer catch and returns
                            // 500.
                            ArrayList entries = (ArrayList)JsonHelper.Parse(fontsJson);
                            foreach (Hashtable entry in entries)
                            {
                                // An entry without the name field throws on ToString and fails the
                                // whole upload with 500.
                                fontFilesToUpload.Add(entry[StringLookup.Get(1219263255)].ToString());
                            }
                            // If the list is empty, no file is written and the stored font list is
                            // not updated, but settings are still saved.
                            if (fontFilesToUpload.Count > 0)
                            {
                                MemoryStream fileChunk;
                                // One buffer stream is reused for every file and cleared after
                                // each one.
                                fileChunk = new MemoryStream();
                                // Rewinds the attachment so the first length prefix is read from
                                // the start, whatever was read from it before.
                                request.GetAttachmentStream().Position = 0; // Reset stream
                                foreach (string fileName in fontFilesToUpload)
                                {
                                    #region Incoming stream deserialization
                                    // Read 4-byte length prefix
                                    sizeBytes = new byte[4];
                                    int bytesReadSoFar = 0;
                                    // Loops because Read may return fewer bytes than asked. If the
                                    // stream ends early, the unread prefix bytes stay zero, so at
                                    // end of data the size comes out as 0 and the entry is
                                    // skipped.
                                    while (bytesReadSoFar < 4)
                                    {
                                        int read = request.GetAttachmentStream().Read(sizeBytes, bytesReadSoFar, 4 - bytesReadSoFar);
                                        if (read <= 0) break;
                                        bytesReadSoFar += read;
                                    }
                                    // Length prefix is big-endian
                                    if (BitConverter.IsLittleEndian)
                                    {
                                        // Network order big-endian -> reverse
                                        Array.Reverse(sizeBytes);
                                    }
                                    // Example: prefix bytes 00 00 10 00 are reversed on a
                                    // little-endian machine and give a size of 4096.
                                    var fileSize = BitConverter.ToUInt32(sizeBytes, 0);
                                    #endregion
                                    #region Font handling
                                    // A zero size writes no file for that name, but the name still
                                    // uses up one prefix from the stream.
                                    if (fileSize > 0)
                                    {
                                        // Stream the file into a MemoryStream in chunks
                                        byte[] buffer = new byte[8192];
                                        bytesRead = 0;
                                        // Stops at the declared size so the next prefix is not
                                        // taken into this file. If the stream ends first, the file
                                        // is saved with only the bytes that arrived.
                                        while (bytesRead < fileSize)
                                        {
                                            // Never more than 8192 bytes per read, so the cast to
                                            // int is safe. Example: a size of 20000 is read as
                                            // 8192, 8192 and 3616.
                                            int toTake = (int)Math.Min(buffer.Length, fileSize - bytesRead);
                                            int read = request.GetAttachmentStream().Read(buffer, 0, toTake);
                                            if (read == 0) break;
                                            fileChunk.Write(buffer, 0, read);
                                            bytesRead += read;
                                        }
                                        // Save file
                                        string savePath = AppSettings.FontsDirectory ?? throw new InvalidOperationException(StringLookup.Get(1219263258));
                                        // The name from the JSON is passed through CleanFileName
                                        // before it is joined to the fonts folder.
                                        string fullPath = Path.Combine(savePath, PlatformHelper.CleanFileName(fileName));
                                        try
                                        {
                                            // Writes the whole file at once and replaces any
                                            // existing file with the same name.
                                            File.WriteAllBytes(fullPath, fileChunk.ToArray());
                                        }
                                        catch (Exception ex)
                                        {
                                            // Wraps the failure so the log shows the path that
                                            // could not be written.
                                            throw new Exception(StringLookup.Get(1219261638) + fullPath, ex);
                                        }
                                    }
                                    #endregion
                                    // Clears the buffer so the next file does not start with this
                                    // file's bytes. This also runs after a zero-size entry.
                                    fileChunk.SetLength(0); // Ready for next
                                }
                                fileChunk.Dispose();
                                // The list is stored only after every file is written. A failure
                                // partway leaves the earlier files on disk, with the list
                                // unchanged and no Save.
                                settings.SetFontsJson(fontsJson); //Update fonts list based on the new fonts
                            }
                        }
                    }
                    catch
                    {
                        // Rethrows unchanged, so the outer catch logs it and returns 500.
                        throw;
                    }
                    // Reached only when no step above threw, so settings are saved only on
                    // success.
                    settings.Save();
                }
                catch (Exception ex)
                {
                    Log.Error(StringLookup.Get(1219261600) + ex.Message);
                    return 500;
                }
                return 200;
            }
            ));
            router.AddRoute(StringLookup.Get(1219263882), new RequestHandler(HandleImages));
            // Renders posted label code. A single page comes back as raw bytes, and several pages
            // come back as text with each page in base64.
            router.AddRoute(StringLookup.Get(1219263896), new RequestHandler((UploadRequest request) =>
            {
                try
                {
                    // A missing or empty attachment gets a 400 with a text message.
                    if (request.GetAttachmentStream() == null || request.GetAttachmentStream().Length == 0)
                    {
                        request.AddHeader(StringLookup.Get(1219263043), StringLookup.Get(1219261477));
                        request.WriteText(StringLookup.Get(1219261500));
                        return 400;
                    }
                    request.GetAttachmentStream().Position = 0;
                    // The whole attachment is decoded as UTF-8, regardless of where the stream was
                    // positioned.
                    string labelCode = Encoding.UTF8.GetString(request.GetAttachmentStream().ToArray());
                    // Only text that LabelPrinter accepts as JSON is rendered. Anything else gets
                    // a 400.
                    if (!LabelPrinter.IsJsonText(labelCode))
                    {
                        request.AddHeader(StringLookup.Get(1219263043), StringLookup.Get(1219261477));
                        request.WriteText(StringLookup.Get(1219261944));
                        return 400;
                    }
                    MultipartBody label = LabelPrinter.BuildLabel(labelCode);
                    // A null result or a result with no pages counts as a server failure, not a
                    // client error.
                    if (label == null || label.GetPages() == null || label.GetPages().Count == 0)
                    {
                        request.AddHeader(StringLookup.Get(1219263043), StringLookup.Get(1219261477));
                        request.WriteText(StringLookup.Get(1219261866));
                        return 500;
                    }
                    // For one page, the label's own content type is sent and the page bytes go
                    // straight into the body, with the header value built around the file
                    // extension.
                    if (label.GetPages().Count == 1)
                    {
                        request.AddHeader(StringLookup.Get(1219263043), label.GetContentType());
                        request.AddHeader(StringLookup.Get(1219261767), StringLookup.Get(1219261789) + label.GetFileExtension() + StringLookup.Get(1219264218));
                        request.GetBodyStream().Write(label.GetPages()[0], 0, label.GetPages()[0].Length);
                    }
                    else
                    {
                        // For several pages, the text is built from the upper-cased extension, the
                        // page count and the quoted base64 pages. Example: three pages give a
                        // count of 3 followed by three comma-separated quoted strings.
                        StringBuilder response = new StringBuilder(StringLookup.Get(1219261756));
                        response.Append(label.GetFileExtension().ToUpper());
                        response.Append(StringLookup.Get(1219261706));
                        response.Append(label.GetPages().Count);
                        response.Append(StringLookup.Get(1219261723));
                        for (int index = 0; index < label.GetPages().Count; index++)
                        {
                            if (index > 0)
                                response.Append(',');
                            response.Append('"');
                            response.Append(Convert.ToBase64String(label.GetPages()[index]));
                            response.Append('"');
                        }
                        response.Append(StringLookup.Get(1219262185));
                        request.AddHeader(StringLookup.Get(1219263043), StringLookup.Get(1219261477));
                        request.WriteText(response.ToString());
                    }
                    return 200;
                }
                catch (Exception ex)
                {
                    // The log keeps the stack trace here, while the client gets only a fixed text
                    // message and 500.
                    Log.Error(StringLookup.Get(1219262206) + ex.Message + StringLookup.Get(1219262165) + ex.StackTrace);
                    request.AddHeader(StringLookup.Get(1219263043), StringLookup.Get(1219261477));
                    request.WriteText(StringLookup.Get(1219262171));
                    return 500;
                }
            }
            ));
            #endregion
            // Start reports failure through its return value, which is turned into an exception so
            // the constructor fails.
            if (router.Start(port))
            {
                Log.Information(StringLookup.Get(1219263767) + router.GetPort().ToString());
            }
            else
            {
                Log.Error(StringLookup.Get(1219263853));
                throw new Exception(StringLookup.Get(1219263788));
            }
        }
        catch (Exception ex)
        {
            // Logs and rethrows, so the caller sees any error from route setup or startup.
            Log.Error(ex.Message);
            throw ex;
        }
    }
    #endregion
    #region URL handlers
    /// <summary>
    /// Always returns 200. If building the page throws, the error is logged and the body stays
    /// empty.
    /// </summary>
    private int HandleInfoPage(UploadRequest request)
    {
        try
        {
            // Adds one item per installed encoding, sorted by display name, carrying the code page
            // and the display name.
            StringBuilder encodings = new StringBuilder(StringLookup.Get(1219264233));
            encodings.AppendLine();
            foreach (var item in Encoding.GetEncodings().OrderBy(c => c.DisplayName))
            {
                encodings.Append(StringLookup.Get(1219264249));
                encodings.Append($"{StringLookup.Get(1219264203)}{item.CodePage}{StringLookup.Get(1219264218)}");
                encodings.Append($"{StringLookup.Get(1219264162)}{item.DisplayName}{StringLookup.Get(1219264170)}");
            }
            encodings.AppendLine(StringLookup.Get(1219264186));
            AppSettings settings = AppSettings.Load();
            // Each Replace swaps every copy of one placeholder. Text from settings goes through
            // HtmlEncode, while numbers, boolean flags (mapped to one of two fixed strings) and
            // the font and image JSON lists are inserted as they are.
            string html = ResourceTable.InfoPageTemplate // HTML template
                .Replace(StringLookup.Get(1219264139), Program.ProductName)
                .Replace(StringLookup.Get(1219264156), Program.ProductVersion) // Version number as string
                .Replace(StringLookup.Get(1219264108), settings.GetPort().ToString()) // Printer port
                .Replace(StringLookup.Get(1219264113), ((int)settings.GetDpi()).ToString())
                .Replace(StringLookup.Get(1219264069), settings.GetLabelWidth().ToString(CultureInfo.CurrentCulture))
                .Replace(StringLookup.Get(1219264080), settings.GetLabelHeight().ToString(CultureInfo.CurrentCulture))
                .Replace(StringLookup.Get(1219264044), HttpUtility.HtmlEncode(settings.GetRibbonColor()))
                .Replace(StringLookup.Get(1219264056), HttpUtility.HtmlEncode(settings.GetLabelBackColor()))
                .Replace(StringLookup.Get(1219264022), settings.GetAntiAlias() ? StringLookup.Get(1219264488) : StringLookup.Get(1219264484))
                .Replace(StringLookup.Get(1219264511), settings.GetForceLabelHeight() ? StringLookup.Get(1219264488) : StringLookup.Get(1219264484))
                .Replace(StringLookup.Get(1219264468), settings.GetForceLabelWidth() ? StringLookup.Get(1219264488) : StringLookup.Get(1219264484))
                .Replace(StringLookup.Get(1219264428), encodings.ToString()) // List of available encodings
                .Replace(StringLookup.Get(1219264390), settings.GetCodePage().ToString())
                .Replace(StringLookup.Get(1219264402), HttpUtility.HtmlEncode(settings.GetOutputTarget()))
                .Replace(StringLookup.Get(1219264357), HttpUtility.HtmlEncode(settings.GetOutputFormat()))
                .Replace(StringLookup.Get(1219264368), HttpUtility.HtmlEncode(settings.GetSavePath().Replace(StringLookup.Get(1219264335), StringLookup.Get(1219264343))))
                .Replace(StringLookup.Get(1219264348), HttpUtility.HtmlEncode(settings.GetPostUrl()))
                .Replace(StringLookup.Get(1219264298), settings.GetCompressionQuality().ToString(CultureInfo.CurrentCulture))
                .Replace(StringLookup.Get(1219264257), settings.GetMachineId())
                .Replace(StringLookup.Get(1219264286), AppSettings.GetUserName())
                .Replace(StringLookup.Get(1219262703), HttpUtility.HtmlEncode(settings.ReadSettingsFile()))
                .Replace(StringLookup.Get(1219262714), String.IsNullOrWhiteSpace(settings.GetFontsJson()) ? StringLookup.Get(1219262674) : settings.GetFontsJson())
                .Replace(StringLookup.Get(1219262683), String.IsNullOrWhiteSpace(settings.GetImagesJson()) ? StringLookup.Get(1219262674) : settings.GetImagesJson())
                .Replace(StringLookup.Get(1219262654), ResourceTable.FirstKey ?? string.Empty)
                .Replace(StringLookup.Get(1219262602), ResourceTable.FirstKey + StringLookup.Get(1219262562) + settings.GetMachineId())
                .Replace(StringLookup.Get(1219262591), String.IsNullOrWhiteSpace(settings.ReadSettingsFile()) ? StringLookup.Get(1219262552) : StringLookup.Get(1219262551));
            // A failure while building the command lines is handled here, so the placeholder is
            // still replaced and the rest of the page still renders.
            try
            {
                List<string> commands = new List<string>();

                StringBuilder commandLines = new StringBuilder();

                foreach (string command in commands)
                {
                    // Commands that begin with the product name are left out of the list.
                    if (!command.StartsWith(Program.ProductName))
                    {
                        commandLines.AppendLine($"{StringLookup.Get(1219262506)}{command}{StringLookup.Get(1219264186)}");
                    }
                }

                html = html.Replace(StringLookup.Get(1219262525), commandLines.ToString()); // Devices commands
            }
            catch
            {
                // Replacing the placeholder with empty text keeps the raw placeholder off the
                // page.
                html = html.Replace(StringLookup.Get(1219262525), String.Empty);
            }
            request.WriteText(html);
        }
        catch (Exception ex)
        {
            Log.Error(StringLookup.Get(1219262474) + ex.Message);
        }
        return (200);
    }
    /// <summary>
    /// Each numeric or text field is parsed in its own try, so a bad value keeps the old setting
    /// without stopping the rest. The boolean fields are parsed outside any inner try.
    /// </summary>
    private int HandlePrinterSettings(UploadRequest request)
    {
        try
        {
            // These three fields must be present, or the request is rejected with 400 and nothing
            // is changed.
            if (request[StringLookup.Get(1219262950)] == null || request[StringLookup.Get(1219262956)] == null || request[StringLookup.Get(1219262973)] == null)
                return 400;
            AppSettings settings = AppSettings.Load();
            bool portChanged = false;
            try
            { // Printer port
                // A missing or non-numeric port keeps the current port. portChanged is set only
                // when the value really differs.
                int port = int.Parse(request[StringLookup.Get(1219262923)]);
                if (port != settings.GetPort())
                {
                    settings.SetPort(port);
                    portChanged = true;
                }
            }
            catch
            {
            }
            try
            {
                // float.Parse without a culture argument already uses the current culture, the
                // same as the width and height below.
                settings.SetDpi(float.Parse(request[StringLookup.Get(1219262950)]));
            }
            catch
            {
            }
            try
            {
                settings.SetLabelWidth(float.Parse(request[StringLookup.Get(1219262956)], CultureInfo.CurrentCulture));
            }
            catch
            {
            }
            // A missing or non-boolean value throws to the outer catch, which returns 500. Nothing
            // is saved in that case.
            settings.SetForceLabelWidth(bool.Parse(request[StringLookup.Get(1219262942)]));
            try
            {
                settings.SetLabelHeight(float.Parse(request[StringLookup.Get(1219262973)], CultureInfo.CurrentCulture));
            }
            catch
            {
            }
            settings.SetForceLabelHeight(bool.Parse(request[StringLookup.Get(1219262888)]));
            Uri.UnescapeDataString(request[StringLookup.Get(1219262851)]);
            try
            {
                // The colour arrives URL-encoded and is decoded before it is stored.
                settings.SetRibbonColor(HttpUtility.UrlDecode(request[StringLookup.Get(1219262851)]));
            }
            catch
            {
            }
            try
            {
                settings.SetLabelBackColor(HttpUtility.UrlDecode(request[StringLookup.Get(1219262865)]));
            }
            catch
            {
            }
            settings.SetAntiAlias(bool.Parse(request[StringLookup.Get(1219262817)]));
            try
            {
                settings.SetCodePage(int.Parse(request[StringLookup.Get(1219262833)]));
            }
            catch
            {
            }
            // Saved before the restart, so the new port stays in settings even if the restart
            // fails.
            settings.Save();
            if (portChanged == true)
            {
                try
                {
                    // Restarts the shared router on the new port. A false result becomes a 500
                    // after settings are already saved.
                    if (!router.Start(settings.GetPort()))
                        throw new Exception(StringLookup.Get(1219263788));
                    Log.Information(StringLookup.Get(1219262799) + settings.GetPort());
                }
                catch (Exception ex)
                {
                    Log.Error(StringLookup.Get(1219262753) + ex.Message);
                    return 500;
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(StringLookup.Get(1219262737) + ex.Message);
            return 500;
        }
        return (200);
    }
    /// <summary>
    /// Only the output target field is required. The other fields fall back to empty text or keep
    /// their old value when parsing fails.
    /// </summary>
    private int HandleOutputSettings(UploadRequest request)
    {
        try
        {
            if (request[StringLookup.Get(1219263209)] == null)
                return 400;
            AppSettings settings = AppSettings.Load();
            settings.SetOutputTarget(request[StringLookup.Get(1219263209)] ?? string.Empty);
            try
            {
                // UrlDecode of a missing field gives null, which is stored as empty text.
                settings.SetSavePath(HttpUtility.UrlDecode(request[StringLookup.Get(1219263226)]) ?? string.Empty);
            }
            catch
            {
            }
            settings.SetOutputFormat(request[StringLookup.Get(1219263179)] ?? string.Empty);
            try
            {
                // A quality value that is not an integer leaves the previous quality unchanged.
                settings.SetCompressionQuality(int.Parse(request[StringLookup.Get(1219263192)], CultureInfo.CurrentCulture));
            }
            catch
            {
            }
            try
            {
                settings.SetPostUrl(HttpUtility.UrlDecode(request[StringLookup.Get(1219263153)]) ?? string.Empty);
            }
            catch
            {
            }
            settings.Save();
        }
        catch (Exception ex)
        {
            Log.Error(StringLookup.Get(1219263105) + ex.Message);
            return 500;
        }
        return (200);
    }
    /// <summary>
    /// Replaces the settings file content with the decoded form field.
    /// </summary>
    private int HandleServerSettings(UploadRequest request)
    {
        try
        {
            if (request[StringLookup.Get(1219263131)] == null)
                return 400;
            AppSettings settings = AppSettings.Load();
            try
            {
                // If decoding or writing throws, the settings file is written empty instead.
                settings.WriteSettingsFile(HttpUtility.UrlDecode(request[StringLookup.Get(1219263131)]));
            }
            catch
            {
                settings.WriteSettingsFile(string.Empty);
            }
            settings.Save();
        }
        catch (Exception ex)
        {
            Log.Error(StringLookup.Get(1219263080) + ex.Message);
            return 500;
        }
        return (200);
    }
    /// <summary>
    /// Always returns 200, even when nothing matches, so an unknown asset returns an empty body.
    /// </summary>
    private int HandleResource(UploadRequest request)
    {
        try
        {
            // Matches the exact endpoint against asset names. SingleOrDefault throws if two assets
            // share a name, and that error is logged here.
            AssetFile asset = resources.Entries.SingleOrDefault(entry => request.GetEndpoint() == entry.GetName());
            if (asset != null)
            {
                request.AddHeader(StringLookup.Get(1219263043), asset.GetContentType());
                // Assets are stored as base64 and decoded on every request.
                byte[] content = Convert.FromBase64String(asset.GetContent());
                request.GetBodyStream().Write(content, 0, content.Length);
            }
            else if (request.GetEndpoint().EndsWith(StringLookup.Get(1219263070)) == true)
                request.AddHeader(StringLookup.Get(1219263043), StringLookup.Get(1219263012));
        }
        catch (Exception ex)
        {
            Log.Error(StringLookup.Get(1219263038) + ex.Message);
        }
        return (200);
    }
    /// <summary>
    /// Lists the log files as select options and marks the one named in the query, so the page
    /// shows it as chosen.
    /// </summary>
    private int HandleLogView(UploadRequest request)
    {
        try
        {
            string selected = request[StringLookup.Get(1219262986)];
            if (selected == null)
                selected = string.Empty;
            string html = ResourceTable.LogViewTemplate // HTML template
                .Replace(StringLookup.Get(1219264139), Program.ProductName + StringLookup.Get(1219262992))
                .Replace(StringLookup.Get(1219264156), Program.ProductVersion) // Version number as string
                .Replace(StringLookup.Get(1219262654), ResourceTable.FirstKey ?? string.Empty);
            try
            {
                StringBuilder options = new StringBuilder(StringLookup.Get(1219263460));
                options.AppendLine();
                string folder = AppSettings.LogDirectory ?? throw new InvalidOperationException(StringLookup.Get(1219263485));
                DirectoryInfo directory = new DirectoryInfo(folder);
                // Files are sorted by name in descending order.
                foreach (FileInfo file in directory.GetFiles().OrderByDescending(f => f.Name))
                {
                    options.Append(StringLookup.Get(1219264249));
                    options.Append(selected == file.Name ? StringLookup.Get(1219263448) : string.Empty);
                    options.Append($"{StringLookup.Get(1219264162)}{file.Name}{StringLookup.Get(1219264186)}"); // File name
                }
                html = html.Replace(StringLookup.Get(1219263400), options.ToString());
            }
            catch
            {
                // An unreadable or unset log folder leaves the list empty instead of failing the
                // page.
                html = html.Replace(StringLookup.Get(1219263400), string.Empty);
            }
            request.WriteText(html);
        }
        catch (Exception ex)
        {
            Log.Error(StringLookup.Get(1219263367) + ex.Message);
        }
        return (200);
    }
    /// <summary>
    /// Returns the text of one log file. A missing parameter gives 400, while a blank name or a
    /// file that does not exist gives 200 with no body.
    /// </summary>
    private int HandleLogFile(UploadRequest request)
    {
        try
        {
            if (request[StringLookup.Get(1219263383)] == null)
                return 400;
            string logName = request[StringLookup.Get(1219263383)];
            if (string.IsNullOrWhiteSpace(logName))
                return 200;
            string folder = AppSettings.LogDirectory;
            if (folder == null)
            {
                Log.Error(StringLookup.Get(1219263384));
                return 500;
            }
            // GetFileName drops any folder parts. Example: "../x/app.log" becomes "app.log" inside
            // the log folder.
            string path = Path.Combine(folder, Path.GetFileName(logName)); // Safe path by constraining the log name to the log folder
            if (File.Exists(path))
            {
                // FileShare.ReadWrite lets the file be read while the logger still has it open for
                // writing.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(stream))
                {
                    request.WriteText(reader.ReadToEnd());
                    return 200;
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(StringLookup.Get(1219263307) + ex.Message);
            return 500;
        }
        return 200;
    }
    private int HandleAbout(UploadRequest request)
    {
        try
        {
            // The port comes from the running router, so after a failed restart it can differ from
            // the saved setting.
            string html = ResourceTable.AboutPageTemplate // HTML template
                .Replace(StringLookup.Get(1219264139), Program.ProductName + StringLookup.Get(1219263268))
                .Replace(StringLookup.Get(1219264156), Program.ProductVersion) // Version number as string
                .Replace(StringLookup.Get(1219262654), ResourceTable.FirstKey ?? string.Empty)
                .Replace(StringLookup.Get(1219264108), $"{router.GetPort()}");
            request.WriteText(html);
        }
        catch (Exception ex)
        {
            Log.Error(StringLookup.Get(1219263272) + ex.Message);
        }
        return (200);
    }
    /// <summary>
    /// Follows the same clear-or-upload steps and the same length-prefixed stream format as the
    /// font upload route, but uses the images folder and the stored image list.
    /// </summary>
    private int HandleImages(UploadRequest request)
    {
        try
        {
            if (String.IsNullOrWhiteSpace(request.GetHeaders()[StringLookup.Get(1219263288)]))
                return 400;
            AppSettings settings = AppSettings.Load();
            try
            {
                string imagesJson = request.GetHeaders()[StringLookup.Get(1219263288)];
                // Matching the clear value empties the stored image list and deletes every file
                // directly inside the images folder.
                if (imagesJson.Trim() == StringLookup.Get(1219262674))
                {
                    settings.SetImagesJson(StringLookup.Get(1219262674)); //Save the images list
                    if (Directory.Exists(AppSettings.ImagesDirectory))
                    { //Remove old images
                        string[] oldFiles = Directory.GetFiles(AppSettings.ImagesDirectory);
                        for (int index = 0; index < oldFiles.Length; index++)
                        {
                            string oldFile = oldFiles[index];
                            File.Delete(oldFile);
                        }
                    }
                }
                else
                {
                    // Images uploaded below
                    MemoryStream fileChunk;
                    byte[] sizeBytes;
                    long bytesRead;
                    List<String> filesToUpload = new List<String>();
                    // The header must hold a JSON array of objects, each with the name field.
                    // Otherwise a cast or ToString throws and the request ends with 500.
                    ArrayList entries = (ArrayList)JsonHelper.Parse(imagesJson);
                    foreach (Hashtable entry in entries)
                    {
                        filesToUpload.Add(entry[StringLookup.Get(1219263255)].ToString());
                    }
                    if (filesToUpload.Count > 0)
                    {
                        fileChunk = new MemoryStream();
                        request.GetAttachmentStream().Position = 0; // Reset stream
                        foreach (String fileName in filesToUpload)
                        {
                            #region Incoming stream deserialization
                            // Read 4-byte length prefix
                            sizeBytes = new Byte[4];
                            int bytesReadSoFar = 0;
                            // Short reads are retried until 4 prefix bytes arrive. At end of
                            // stream the size reads as 0 and the entry is skipped.
                            while (bytesReadSoFar < 4)
                            {
                                int read = request.GetAttachmentStream().Read(sizeBytes, bytesReadSoFar, 4 - bytesReadSoFar);
                                if (read <= 0) break;
                                bytesReadSoFar += read;
                            }
                            // Length prefix is big-endian
                            if (BitConverter.IsLittleEndian)
                            {
                                // Network order big-endian -> reverse
                                Array.Reverse(sizeBytes);
                            }
                            var fileSize = BitConverter.ToUInt32(sizeBytes, 0);
                            #endregion
                            #region Image handling
                            if (fileSize > 0)
                            {
                                // Stream the file into a MemoryStream in chunks
                                byte[] buffer = new Byte[8192];
                                bytesRead = 0;
                                // Reads at most 8192 bytes at a time until the declared size is
                                // reached. If the stream ends early, the partial data is saved.
                                while (bytesRead < fileSize)
                                {
                                    int toTake = (int)Math.Min(buffer.Length, fileSize - bytesRead);
                                    int read = request.GetAttachmentStream().Read(buffer, 0, toTake);
                                    if (read == 0) break;
                                    fileChunk.Write(buffer, 0, read);
                                    bytesRead += read;
                                }
                                // Save file
                                string savePath = AppSettings.ImagesDirectory ?? throw new InvalidOperationException(StringLookup.Get(1219261629));
                                // The cleaned name is joined to the images folder, and a file with
                                // the same name is replaced.
                                string fullPath = Path.Combine(savePath, PlatformHelper.CleanFileName(fileName));
                                try
                                {
                                    File.WriteAllBytes(fullPath, fileChunk.ToArray());
                                }
                                catch (Exception ex)
                                {
                                    throw new Exception(StringLookup.Get(1219261540) + fullPath, ex);
                                }
                            }
                            #endregion
                            // Empties the shared buffer so bytes from one image never leak into
                            // the next.
                            fileChunk.SetLength(0); // Ready for next
                        }
                        fileChunk.Dispose();
                        // The list is updated only after all images are written, and settings are
                        // saved only if nothing threw.
                        settings.SetImagesJson(imagesJson); //Update images list based on the new images
                    }
                }
            }
            catch
            {
                throw;
            }
            settings.Save();
        }
        catch (Exception ex)
        {
            Log.Error(StringLookup.Get(1219261517) + ex.Message);
            return 500;
        }
        return (200);
    }
    #endregion
}

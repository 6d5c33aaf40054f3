/*
 * Turns incoming label data into rendered label output with the ZPLPrinter engine. Input is either
 * JSON, whose fields override the loaded settings and carry the ZPL (optionally base64), or raw
 * ZPL; both become one line-joined string. The settings object is shared mutable state: overrides
 * must be applied before the engine is created and before rendering reads format and code page.
 * PrintLabel then either posts each rendered page over HTTP in a background task or writes pages
 * to disk, while BuildLabel hands the pages back to its caller. Most failures are logged, and
 * several paths also dump the raw input to a temp file.
 */
using Neodynamic.SDK.ZPLPrinter;
using System.Text;

sealed class LabelPrinter
{
    /// <summary>
    /// Runs the whole pipeline for one payload and returns nothing; exceptions raised on this call
    /// stop at the catch at the bottom and are logged with message and stack trace.
    /// </summary>
    internal static void PrintLabel(string rawData)
    {
        try
        {
            AppSettings config = AppSettings.Load();

            // BuildZPLFromJson must run before the engine is created below, because it writes JSON
            // overrides such as dpi and label size into config, which CreateAndConfigureZPLPrinter
            // then reads. Text that only looks like JSON but fails to parse yields an empty string
            // and reaches the warning below.
            string zplToProcess = IsJsonText(rawData) ? BuildZPLFromJson(rawData, config) : JoinContent(rawData);

            using ZPLPrinter zpl = CreateAndConfigureZPLPrinter(config);

            ConfigureAssets(zpl, config);

            // Empty ZPL, from a JSON payload without ZPL or from blank raw text, stops here with a
            // warning only and no debug dump.
            if (string.IsNullOrWhiteSpace(zplToProcess))
            {
                Serilog.Log.Warning(StringLookup.Get(1219260539));
                return;
            }
            MultipartBody result = ProcessCommands(zpl, zplToProcess, config);
            // ProcessCommands returns null both when the engine produced no output and when it
            // threw, so either case dumps the raw input here.
            if (result == null || result.GetPages().Count == 0)
            {
                WriteDebugAndContinue(rawData, StringLookup.Get(1219260475));
                return;
            }

            // The output target chooses dispatch: one looked-up value sends pages over HTTP, and
            // any other value, including an unset one, saves files.
            if (config.GetOutputTarget() == StringLookup.Get(1219260911))
            {
                // ExecutePostNotification returns before the uploads finish, so PrintLabel can
                // complete while pages are still being posted.
                ExecutePostNotification(result, config, rawData);
            }
            else
            {
                SaveToFiles(result, config, zpl, rawData);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(StringLookup.Get(1219260913) + ex.Message + StringLookup.Get(1219262165) + ex.StackTrace);
        }
    }

    /// <summary>
    /// Like PrintLabel but treats the input as JSON without checking and returns the rendered pages
    /// instead of dispatching them; null covers empty ZPL, no engine output and any exception.
    /// </summary>
    internal static MultipartBody BuildLabel(string rawData)
    {
        try
        {
            AppSettings config = AppSettings.Load();

            string zplToProcess = BuildZPLFromJson(rawData, config);

            using ZPLPrinter zpl = CreateAndConfigureZPLPrinter(config);

            ConfigureAssets(zpl, config);

            if (string.IsNullOrWhiteSpace(zplToProcess))
            {
                Serilog.Log.Warning(StringLookup.Get(1219260875));
                return null;
            }
            return ProcessCommands(zpl, zplToProcess, config);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(StringLookup.Get(1219260801) + ex.Message + StringLookup.Get(1219262165) + ex.StackTrace);
            return null;
        }
    }

    /// <summary>
    /// Format and compression are set on the engine before rendering so the render uses them, and
    /// the ZPL text is encoded with the configured code page. Each engine output becomes one page
    /// as a byte array, paired with the content type and extension of the chosen format.
    /// </summary>
    private static MultipartBody ProcessCommands(ZPLPrinter zpl, string zpl_data, AppSettings config)
    {
        try
        {
            // An unrecognized format name falls back to PNG, and GetOutputFormatDetails is given
            // that same resolved value so the extension matches what was rendered.
            RenderOutputFormat outputFormat = GetRenderOutputFormatBy(config.GetOutputFormat());
            zpl.RenderOutputFormat = outputFormat;
            zpl.CompressionQuality = config.GetCompressionQuality();

            var printerOutputs = zpl.ProcessCommands(zpl_data, System.Text.Encoding.GetEncoding(config.GetCodePage()), false);
            if (printerOutputs == null || printerOutputs.Count == 0)
            {
                return null;
            }

            var (imageContentType, fileExtension) = GetOutputFormatDetails(outputFormat);

            MultipartBody result = new MultipartBody();

            result.SetPages(printerOutputs.Cast<byte[]>().ToList());
            result.SetContentType(imageContentType);
            result.SetFileExtension(fileExtension);

            return result;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(StringLookup.Get(1219260773) + ex.Message + StringLookup.Get(1219262165) + ex.StackTrace);
            return null;
        }
    }

    /// <summary>
    /// Validates the URL synchronously, then uploads each page as its own POST request from a
    /// thread-pool task whose result is discarded.
    /// </summary>
    private static void ExecutePostNotification(MultipartBody result, AppSettings config, string rawData)
    {
        string postURL = config.GetPostUrl()?.Trim();
        // A null or blank URL, or one starting with neither of the two accepted prefixes (compared
        // ignoring case), is logged as an error and nothing is sent.
        if (string.IsNullOrWhiteSpace(postURL) || !(postURL.StartsWith(StringLookup.Get(1219260677), StringComparison.OrdinalIgnoreCase) || postURL.StartsWith(StringLookup.Get(1219260695), StringComparison.OrdinalIgnoreCase)))
        {
            Serilog.Log.Error(StringLookup.Get(1219261158) + postURL + StringLookup.Get(1219261136));
            return;
        }
        _ = Task.Run(async () =>
        {
            try
            {
                // One client per call, disposed when the task ends; the 30-second timeout applies
                // to each request separately.
                using var httpClient = new HttpClient();
                httpClient.Timeout = TimeSpan.FromSeconds(30);

                // Pages go out in order; a non-success status is logged and the loop moves on, but
                // an exception such as a timeout leaves the loop, so later pages are not sent and
                // the raw input is dumped.
                for (int i = 0; i < result.GetPages().Count; i++)
                {

                    var fileContent = new ByteArrayContent(result.GetPages()[i]);
                    fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(result.GetContentType());
                    // Each request carries the zero-based page index, the page count and the
                    // upper-cased extension as headers, so a three-page job arrives as requests
                    // with index 0, 1 and 2, each saying the count is 3.
                    fileContent.Headers.Add(StringLookup.Get(1219262226), i.ToString());
                    fileContent.Headers.Add(StringLookup.Get(1219260654), result.GetPages().Count.ToString());
                    fileContent.Headers.Add(StringLookup.Get(1219260666), result.GetFileExtension().ToUpper());

                    var response = await httpClient.PostAsync(postURL, fileContent);
                    if (response.IsSuccessStatusCode)
                    {
                        Serilog.Log.Information($"{StringLookup.Get(1219260631)}{i}{StringLookup.Get(1219260577)}{postURL}{StringLookup.Get(1219260607)}{(int)response.StatusCode}");
                    }
                    else
                    {
                        Serilog.Log.Error($"{StringLookup.Get(1219260631)}{i}{StringLookup.Get(1219260544)}{(int)response.StatusCode}{StringLookup.Get(1219260571)}{postURL}");
                    }
                }
            }
            catch (Exception ex)
            {
                WriteDebugAndContinue(rawData, StringLookup.Get(1219260524) + ex.Message + StringLookup.Get(1219262165) + ex.StackTrace);
            }
        });
    }

    private static void SaveToFiles(MultipartBody result, AppSettings config, ZPLPrinter zpl, string rawData)
    {
        try
        {
            string saveFilePath = PlatformHelper.ResolvePath(config.GetSavePath());
            // ResolvePath reports failures as returned text rather than an exception; a path
            // beginning with this marker is turned into an exception so the catch below logs it
            // and dumps the raw input.
            if (saveFilePath.StartsWith(StringLookup.Get(1219260787)))
            {
                throw new Exception(saveFilePath);
            }
            string folder = Path.GetDirectoryName(saveFilePath);
            // Missing folders are created, intermediate ones included; a path with no folder part
            // skips this step.
            if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            int total = result.GetPages().Count;
            // Page numbers are zero-padded to the width of the total: with 12 pages digits is 2
            // and page 3 is written as 03, so names sort in page order; a single page gets no
            // number at all.
            int digits = total.ToString().Length;
            for (int i = 0; i < total; i++)
            {
                // An existing file with the same name is overwritten by WriteAllBytes.
                string saveFileName = total > 1 ? $"{saveFilePath}{StringLookup.Get(1219260740)}{i.ToString().PadLeft(digits, '0')}{StringLookup.Get(1219260748)}{result.GetFileExtension()}" : saveFilePath + StringLookup.Get(1219260748) + result.GetFileExtension();
                File.WriteAllBytes(saveFileName, result.GetPages()[i]);
                Serilog.Log.Information(StringLookup.Get(1219260756) + saveFileName);
            }
        }
        catch (Exception ex)
        {
            WriteDebugAndContinue(rawData, StringLookup.Get(1219260714) + ex.Message + StringLookup.Get(1219262165) + ex.StackTrace);
        }
    }

    /// <summary>
    /// Derives the engine path and port name from the settings file text; when that text is blank
    /// the engine path stays empty and the port name is passed on as read.
    /// </summary>
    private static ZPLPrinter CreateAndConfigureZPLPrinter(AppSettings config)
    {
        string enginePath = string.Empty;
        string portName = config.ReadSettingsFile();

        if (!string.IsNullOrWhiteSpace(portName))
        {
            int i;
            // The engine file name is chosen per OS, checking macOS first, then Linux, and using
            // the third name for everything else.
            string engineFileName = PlatformHelper.IsMacOS() ? StringLookup.Get(1219261106) : PlatformHelper.IsLinux() ? StringLookup.Get(1219261102) : StringLookup.Get(1219261144);

            // Text before the first hyphen goes into the engine path and the rest becomes the port
            // name, so ab-cd gives prefix ab and port cd. A hyphen at index 0, or none at all,
            // uses the machine id instead and keeps the whole text as the port name.
            i = portName.IndexOf('-');
            if (i > 0)
            {
                enginePath = StringLookup.Get(1219261112) + engineFileName + StringLookup.Get(1219261064) + portName.Substring(0, i);
                portName = portName.Substring(i + 1);
            }
            else
            {
                enginePath = StringLookup.Get(1219261112) + engineFileName + StringLookup.Get(1219261072) + config.GetMachineId();
            }
        }

        var zpl = new ZPLPrinter(enginePath, portName);
        zpl.AntiAlias = config.GetAntiAlias();
        zpl.Dpi = config.GetDpi();
        zpl.ForceLabelHeight = config.GetForceLabelHeight();
        zpl.ForceLabelWidth = config.GetForceLabelWidth();
        zpl.LabelBackColor = config.GetLabelBackColor();
        // Label size from settings is multiplied by dpi, so a height of 4 at 203 dpi is passed to
        // the engine as 812.
        zpl.LabelHeight = config.GetLabelHeight() * config.GetDpi();
        zpl.LabelWidth = config.GetLabelWidth() * config.GetDpi();
        zpl.RibbonColor = config.GetRibbonColor();
        return zpl;
    }

    /// <summary>
    /// Registers fonts and graphics listed as JSON arrays in settings; each list has its own try,
    /// so a malformed font list does not stop images from loading, but one bad entry ends the rest
    /// of its own list.
    /// </summary>
    private static void ConfigureAssets(ZPLPrinter zpl, AppSettings config)
    {
        // Configure fonts
        if (!string.IsNullOrWhiteSpace(config.GetFontsJson()))
        {
            try
            {
                var fontsFolder = AppSettings.FontsDirectory;
                var fontsList = (System.Collections.ArrayList)JsonHelper.Parse(config.GetFontsJson());
                foreach (System.Collections.Hashtable fontConfig in fontsList)
                {
                    // The name is stripped of invalid file-name characters only to find the file
                    // on disk; the engine receives the original, uncleaned name with the cleaned
                    // path, and entries whose file is missing are skipped without a log entry.
                    string mappingName = PlatformHelper.CleanFileName(fontConfig[StringLookup.Get(1219263255)].ToString());
                    string path = Path.Combine(fontsFolder, mappingName);
                    if (File.Exists(path))
                    {
                        zpl.AddFont(fontConfig[StringLookup.Get(1219263255)].ToString(), path);
                    }
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(StringLookup.Get(1219261025) + ex.Message);
            }
        }

        // Configure images
        if (!string.IsNullOrWhiteSpace(config.GetImagesJson()))
        {
            try
            {
                var imagesFolder = AppSettings.ImagesDirectory;
                var imagesList = (System.Collections.ArrayList)JsonHelper.Parse(config.GetImagesJson());
                foreach (System.Collections.Hashtable imageConfig in imagesList)
                {
                    // Same lookup as for fonts, against the images folder.
                    string mappingName = PlatformHelper.CleanFileName(imageConfig[StringLookup.Get(1219263255)].ToString());
                    string path = Path.Combine(imagesFolder, mappingName);
                    if (File.Exists(path))
                    {
                        zpl.AddGraphic(imageConfig[StringLookup.Get(1219263255)].ToString(), path);
                    }
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(StringLookup.Get(1219260993) + ex.Message);
            }
        }
    }

    /// <summary>
    /// Parses the payload, copies any recognized settings into config and returns the joined ZPL; a
    /// payload with no or blank ZPL returns an empty string, and one that fails to parse also dumps
    /// the raw data.
    /// </summary>
    private static string BuildZPLFromJson(string rawData, AppSettings config)
    {
        try
        {
            // The cast requires the top level to be a JSON object; an array or scalar throws and
            // lands in the catch below.
            var recvData = (System.Collections.Hashtable)JsonHelper.Parse(rawData);

            // Extract configurations from the JSON payload
            try { config.SetDpi(Convert.ToSingle(recvData[StringLookup.Get(1219260972)] ?? config.GetDpi())); } catch { }
            // Each of these overrides has its own try, so one bad value, such as text that is not
            // a number, is silently ignored and leaves the earlier setting; a missing key falls to
            // the ?? and writes the current value back unchanged.
            try { config.SetLabelWidth(Convert.ToSingle(recvData[StringLookup.Get(1219260978)] ?? config.GetLabelWidth())); } catch { }
            try { config.SetForceLabelWidth(Convert.ToBoolean(recvData[StringLookup.Get(1219260939)] ?? config.GetForceLabelWidth())); } catch { }
            try { config.SetLabelHeight(Convert.ToSingle(recvData[StringLookup.Get(1219261413)] ?? config.GetLabelHeight())); } catch { }
            try { config.SetForceLabelHeight(Convert.ToBoolean(recvData[StringLookup.Get(1219261435)] ?? config.GetForceLabelHeight())); } catch { }
            try { config.SetRibbonColor(Convert.ToString(recvData[StringLookup.Get(1219261394)] ?? config.GetRibbonColor())); } catch { }
            try { config.SetLabelBackColor(Convert.ToString(recvData[StringLookup.Get(1219261359)] ?? config.GetLabelBackColor())); } catch { }
            try { config.SetAntiAlias(Convert.ToBoolean(recvData[StringLookup.Get(1219261319)] ?? config.GetAntiAlias())); } catch { }

            // These fields steer dispatch and rendering later, in PrintLabel and ProcessCommands,
            // which read them from this same config object.
            try { config.SetOutputTarget(Convert.ToString(recvData[StringLookup.Get(1219261335)] ?? config.GetOutputTarget())); } catch { }
            try { config.SetSavePath(Convert.ToString(recvData[StringLookup.Get(1219261336)] ?? config.GetSavePath())); } catch { }
            try { config.SetOutputFormat(Convert.ToString(recvData[StringLookup.Get(1219261289)] ?? config.GetOutputFormat())); } catch { }
            try { config.SetPostUrl(Convert.ToString(recvData[StringLookup.Get(1219261254)] ?? config.GetPostUrl())); } catch { }

            try { config.SetCompressionQuality(Convert.ToInt32(recvData[StringLookup.Get(1219261270)] ?? config.GetCompressionQuality())); } catch { }
            try { config.SetCodePage(Convert.ToInt32(recvData[StringLookup.Get(1219261231)] ?? config.GetCodePage())); } catch { }


            bool zpl_is_base64 = false;
            // A missing flag makes Convert.ToBoolean(null) return false and an unparsable one is
            // caught, so the ZPL is taken as plain text unless the payload sets the flag.
            try { zpl_is_base64 = Convert.ToBoolean(recvData[StringLookup.Get(1219261189)]); } catch { }

            string zpl_data = recvData[StringLookup.Get(1219261211)]?.ToString() ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(zpl_data))
            {
                // Decode from base64 if required, then sanitize the ZPL text
                string rawZpl = zpl_is_base64 ? Encoding.GetEncoding(config.GetCodePage()).GetString(Convert.FromBase64String(zpl_data)) : zpl_data;
                // Plain and decoded ZPL both pass through JoinContent; decoding used the code page
                // as overridden above, which is why the overrides come first.
                string zplToProcess = JoinContent(rawZpl);
                return zplToProcess;
            }
        }
        catch (Exception ex)
        {
            WriteDebugAndContinue(rawData, StringLookup.Get(1219259625) + ex.Message);
            return string.Empty;
        }

        return string.Empty;
    }

    /// <summary>
    /// Parsing ignores case, so pdf selects PDF; any name that does not parse falls back to PNG.
    /// </summary>
    private static RenderOutputFormat GetRenderOutputFormatBy(string outputFormat)
    {
        if (Enum.TryParse(outputFormat, true, out RenderOutputFormat selectedFormat))
        {
            return selectedFormat;
        }
        else
        {
            return RenderOutputFormat.PNG;
        }
    }

    /// <summary>
    /// PCX, EPL, FP, NV and unlisted formats share one content type and differ only in extension.
    /// </summary>
    private static (string contentType, string extension) GetOutputFormatDetails(RenderOutputFormat outputFormat)
    {
        switch (outputFormat)
        {
            case RenderOutputFormat.PNG: return (StringLookup.Get(1219259585), StringLookup.Get(1219259601));
            case RenderOutputFormat.JPG: return (StringLookup.Get(1219259559), StringLookup.Get(1219259572));
            case RenderOutputFormat.PDF: return (StringLookup.Get(1219259578), StringLookup.Get(1219259540));
            case RenderOutputFormat.GRF: return (StringLookup.Get(1219259546), StringLookup.Get(1219259496));
            case RenderOutputFormat.PCX: return (StringLookup.Get(1219259518), StringLookup.Get(1219259473));
            case RenderOutputFormat.EPL: return (StringLookup.Get(1219259518), StringLookup.Get(1219259431));
            case RenderOutputFormat.FP: return (StringLookup.Get(1219259518), StringLookup.Get(1219259437));
            case RenderOutputFormat.NV: return (StringLookup.Get(1219259518), StringLookup.Get(1219259442));
            case RenderOutputFormat.BMP: return (StringLookup.Get(1219259451), StringLookup.Get(1219259420));
            default: return (StringLookup.Get(1219259518), StringLookup.Get(1219259874));
        }
    }

    /// <summary>
    /// Splits on the three looked-up separators, drops empty pieces, trims leading whitespace from
    /// each piece and concatenates them with nothing between, so indentation disappears while
    /// trailing spaces stay; a piece of only spaces contributes nothing.
    /// </summary>
    internal static string JoinContent(string sanitizeText)
    {
        string[] lines = sanitizeText.Split(new[] { StringLookup.Get(1219262080), StringLookup.Get(1219259880), StringLookup.Get(1219259888) }, StringSplitOptions.RemoveEmptyEntries);
        var sb = new StringBuilder();
        foreach (string line in lines)
        {
            sb.Append(line.TrimStart());
        }
        return sb.ToString();
    }

    /// <summary>
    /// Only checks that the trimmed text starts and ends with the two looked-up markers without
    /// parsing it; null or blank text counts as not JSON.
    /// </summary>
    internal static bool IsJsonText(string rawText)
    {
        string txt = rawText?.Trim() ?? string.Empty;
        return txt.StartsWith(StringLookup.Get(1219259896)) && txt.EndsWith(StringLookup.Get(1219259840));
    }

    /// <summary>
    /// Saves the raw input to a new temp file named from the product name and a fresh GUID, then
    /// logs the reason with that path; each call makes a separate file, and if writing fails
    /// nothing is logged.
    /// </summary>
    private static void WriteDebugAndContinue(string rawData, string reason)
    {
        try
        {
            string logFolder = Path.GetTempPath();
            string fileName = Program.ProductName + StringLookup.Get(1219261064) + Guid.NewGuid().ToString(StringLookup.Get(1219259848)) + StringLookup.Get(1219259856);
            string fileFullPath = Path.Combine(logFolder, fileName);

            File.WriteAllText(fileFullPath, rawData);
            Serilog.Log.Error(reason + StringLookup.Get(1219259815) + fileFullPath);
        }
        catch
        {
            // Prevent catastrophic failure on catchall if default temporary dir is read-only
        }
    }
}

/*
 * Holds the program's persisted settings together with two small data holders for uploads and
 * multipart output. AppSettings keeps each option in a private field with a default, and Load
 * reads a JSON file through JsonHelper into a Hashtable that FromHashtable turns into a new
 * instance, while Save goes back through ToHashtable and JsonHelper.Serialize. Every path is
 * rebuilt on each access from one base directory, with EnsureDirectory creating folders on demand
 * and returning null when it cannot, which callers turn into a logged error and an empty or
 * default result. A machine identifier is read from a platform-specific source, hashed and cached
 * in a static field shared by all instances.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Serilog;

/// <summary>
/// Holds one inbound upload: the query parameters parsed once at construction, headers, a growing
/// body buffer and an optional attachment.
/// </summary>
internal sealed class UploadRequest {
    private string endpoint;
    /// <summary>
    /// Filled once by the constructor; the indexer reads from it and nothing replaces it
    /// afterwards.
    /// </summary>
    private NameValueCollection query;
    private NameValueCollection headers;
    /// <summary>
    /// Starts empty and grows with each write; the caller owns its position, so reading it means
    /// rewinding first.
    /// </summary>
    private System.IO.MemoryStream body;
    /// <summary>
    /// Stays null until SetAttachmentStream is called, so GetAttachmentStream can return null.
    /// </summary>
    private System.IO.MemoryStream attachment;

    internal UploadRequest(string endpoint, string queryString) {
        this.endpoint = endpoint;
        // HttpUtility.ParseQueryString throws on a null string, so callers must pass at least an
        // empty query.
        query = System.Web.HttpUtility.ParseQueryString(queryString);
        headers = new NameValueCollection();
        body = new System.IO.MemoryStream();
    }

    public string GetEndpoint() {
        return endpoint;
    }

    /// <summary>
    /// An absent name gives null, and a repeated name gives its values joined by commas, so
    /// "a=1&amp;a=2" reads back as "1,2".
    /// </summary>
    public string this[string name] {
        get {
            return query[name];
        }
    }

    internal NameValueCollection GetHeaders() {
        return headers;
    }

    public System.IO.MemoryStream GetBodyStream() {
        return body;
    }

    public System.IO.MemoryStream GetAttachmentStream() {
        return attachment;
    }

    public void SetAttachmentStream(System.IO.MemoryStream stream) {
        attachment = stream;
    }

    /// <summary>
    /// Add appends rather than replaces, so two headers with the same name are both kept and read
    /// back comma-joined.
    /// </summary>
    public void AddHeader(string name, string value) {
        headers.Add(name, value);
    }

    /// <summary>
    /// Writes at the stream's current position, so after the caller rewinds to read, a later write
    /// overwrites earlier bytes instead of appending.
    /// </summary>
    public void WriteBytes(byte[] data) {
        body.Write(data, 0, data.Length);
    }

    public void WriteText(string text) {
        WriteBytes(System.Text.Encoding.UTF8.GetBytes(text));
    }

    public void WriteLine(string text) {
        // The text and its lookup suffix are joined first and then encoded as UTF-8 in a single
        // write.
        WriteText(text + StringLookup.Get(1219262080));
    }
}

/// <summary>
/// Settings are kept in per-instance fields with plain get and set pairs; only the compression
/// quality setter changes what it is given.
/// </summary>
internal sealed class AppSettings {
    private bool forceLabelWidth;
    private int port = 47321;
    private float dpi = 203f;
    private float labelWidth = 4f;
    private float labelHeight = 6f;
    private bool forceLabelHeight;
    private string ribbonColor = StringLookup.Get(1219257798);
    private string labelBackColor = StringLookup.Get(1219257800);
    private bool antiAlias;
    private string outputTarget = StringLookup.Get(1219257818);
    private string outputFormat = StringLookup.Get(1219257768);
    private int compressionQuality = 100;
    private int codePage = 850;
    private string savePath = string.Empty;
    private string fontsJson = string.Empty;
    private string imagesJson = string.Empty;
    private string postUrl = string.Empty;

    public AppSettings() {
    }

    /// <summary>
    /// Static, so the identifier is shared by every AppSettings instance and computed at most once
    /// per process once it is set.
    /// </summary>
    private static string machineId = null;
    private static readonly object machineIdLock = new object();

    public int GetPort() {
        return port;
    }

    public void SetPort(int value) {
        port = value;
    }

    public float GetDpi() {
        return dpi;
    }

    public void SetDpi(float value) {
        dpi = value;
    }

    public float GetLabelWidth() {
        return labelWidth;
    }

    public void SetLabelWidth(float value) {
        labelWidth = value;
    }

    public bool GetForceLabelWidth() {
        return forceLabelWidth;
    }

    public void SetForceLabelWidth(bool value) {
        forceLabelWidth = value;
    }

    public float GetLabelHeight() {
        return labelHeight;
    }

    public void SetLabelHeight(float value) {
        labelHeight = value;
    }

    public bool GetForceLabelHeight() {
        return forceLabelHeight;
    }

    public void SetForceLabelHeight(bool value) {
        forceLabelHeight = value;
    }

    public string GetRibbonColor() {
        return ribbonColor;
    }

    public void SetRibbonColor(string value) {
        ribbonColor = value;
    }

    public string GetLabelBackColor() {
        return labelBackColor;
    }

    public void SetLabelBackColor(string value) {
        labelBackColor = value;
    }

    public bool GetAntiAlias() {
        return antiAlias;
    }

    public void SetAntiAlias(bool value) {
        antiAlias = value;
    }

    public string GetOutputTarget() {
        return outputTarget;
    }

    public void SetOutputTarget(string value) {
        outputTarget = value;
    }

    public string GetOutputFormat() {
        return outputFormat;
    }

    public void SetOutputFormat(string value) {
        outputFormat = value;
    }

    public int GetCompressionQuality() {
        return compressionQuality;
    }

    public void SetCompressionQuality(int value) {
        // Only a lower bound is applied: 0 or -5 becomes 1, while 250 is stored unchanged because
        // there is no upper limit.
        compressionQuality = value < 1 ? 1 : value;
    }

    public int GetCodePage() {
        return codePage;
    }

    public void SetCodePage(int value) {
        codePage = value;
    }

    /// <summary>
    /// A blank or whitespace-only path, including null, is reported as the default path. The stored
    /// field keeps what was set.
    /// </summary>
    public string GetSavePath() {
        if (string.IsNullOrWhiteSpace(savePath)) {
            return StringLookup.Get(1219257790);
        }
        return savePath;
    }

    public void SetSavePath(string value) {
        savePath = value;
    }

    public string GetFontsJson() {
        return fontsJson;
    }

    public void SetFontsJson(string value) {
        fontsJson = value;
    }

    public string GetImagesJson() {
        return imagesJson;
    }

    public void SetImagesJson(string value) {
        imagesJson = value;
    }

    public string GetPostUrl() {
        return postUrl;
    }

    public void SetPostUrl(string value) {
        postUrl = value;
    }

    public string GetMachineId() {
        // Fast path without the lock once the identifier is cached.
        if (machineId != null) {
            return machineId;
        }
        lock (machineIdLock) {
            // Checked again inside the lock so two threads that both missed the fast path do not
            // both compute the identifier.
            if (machineId != null) {
                return machineId;
            }
            machineId = ComputeMachineId();
            return machineId;
        }
    }

    /// <summary>
    /// Each platform branch catches and logs its own failure and leaves rawId empty, and an
    /// unrecognised platform also leaves it empty, so every path reaches the blank check below.
    /// </summary>
    private static string ComputeMachineId() {
        string rawId = string.Empty;
        if (PlatformHelper.IsWindows()) {
            try {
                // OpenSubKey with one argument opens the key read-only, and a missing key gives
                // null, which leaves rawId empty.
                Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(StringLookup.Get(1219257749));
                if (key != null) {
                    // A missing value reads as null and is turned into an empty string, which the
                    // blank check below treats as no identifier.
                    string value = key.GetValue(StringLookup.Get(1219257727))?.ToString();
                    if (value == null) {
                        value = string.Empty;
                    }
                    rawId = value;
                    key.Close();
                }
            } catch (System.Exception ex) {
                Serilog.Log.Error(StringLookup.Get(1219257677) + ex.Message);
            }
        } else if (PlatformHelper.IsLinux()) {
            try {
                if (System.IO.File.Exists(StringLookup.Get(1219257600))) {
                    rawId = System.IO.File.ReadAllText(StringLookup.Get(1219257600)).Trim();
                    // A blank file or one holding exactly the lookup value is treated as having no
                    // identifier.
                    if (string.IsNullOrWhiteSpace(rawId) || rawId == StringLookup.Get(1219257626)) {
                        Serilog.Log.Error(StringLookup.Get(1219258102));
                        rawId = string.Empty;
                    }
                } else {
                    Serilog.Log.Error(StringLookup.Get(1219257927));
                }
            } catch (System.Exception ex) {
                Serilog.Log.Error(StringLookup.Get(1219258362) + ex.Message);
            }
        } else if (PlatformHelper.IsMacOS()) {
            try {
                // UseShellExecute must be false for standard output to be redirected.
                System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo(StringLookup.Get(1219258283)){Arguments = StringLookup.Get(1219258303), RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true};
                using (System.Diagnostics.Process process = new System.Diagnostics.Process(){StartInfo = startInfo}) {
                    process.Start();
                    // ReadToEnd blocks until the child process closes its output, which is what
                    // lets the text be parsed in one piece.
                    string output = process.StandardOutput.ReadToEnd().Trim();
                    System.Text.RegularExpressions.MatchCollection matches = System.Text.RegularExpressions.Regex.Matches(output, StringLookup.Get(1219258264));
                    if (matches.Count > 0) {
                        // Only the first regex match is used, and two lookup substrings are
                        // stripped from it before it becomes the raw identifier.
                        rawId = matches[0].Value.Replace(StringLookup.Get(1219258233), string.Empty).Replace(StringLookup.Get(1219264218), string.Empty);
                    }
                }
            } catch (System.Exception ex) {
                Serilog.Log.Error(StringLookup.Get(1219258204) + ex.Message);
            }
        }
        // A blank identifier is returned as the fixed lookup value without hashing, so every
        // machine that fails here reports the same identifier.
        if (string.IsNullOrWhiteSpace(rawId)) {
            Serilog.Log.Error(StringLookup.Get(1219258124));
            return StringLookup.Get(1219256498);
        }
        using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create()) {
            // ASCII encoding turns any non-ASCII character into a question mark before hashing,
            // and MD5 always yields 16 bytes whatever the input length.
            byte[] hash = md5.ComputeHash(System.Text.Encoding.ASCII.GetBytes(rawId));
            return ToHex(hash);
        }
    }

    public static string GetUserName() {
        return Environment.UserName;
    }

    /// <summary>
    /// Every failure, whether no directory, no file or a read error, yields an empty string, so
    /// callers cannot tell an empty file from a failure.
    /// </summary>
    public string ReadSettingsFile() {
        string path = DataFilePath;
        if (path == null) {
            Serilog.Log.Error(StringLookup.Get(1219256452));
            return string.Empty;
        }
        if (!System.IO.File.Exists(path)) {
            Serilog.Log.Error(StringLookup.Get(1219256434));
            return string.Empty;
        }
        try {
            return System.IO.File.ReadAllText(path);
        } catch (System.Exception ex) {
            Serilog.Log.Error(StringLookup.Get(1219256412) + ex.Message);
            return string.Empty;
        }
    }

    /// <summary>
    /// WriteAllText replaces the whole file; errors are logged and swallowed, so the caller is not
    /// told the write failed.
    /// </summary>
    public void WriteSettingsFile(string content) {
        string path = DataFilePath;
        if (path == null) {
            Serilog.Log.Error(StringLookup.Get(1219256376));
            return;
        }
        try {
            System.IO.File.WriteAllText(path, content);
        } catch (System.Exception ex) {
            Serilog.Log.Error(StringLookup.Get(1219256771) + ex.Message);
        }
    }

    /// <summary>
    /// On Windows the folder sits under the shared application data folder with the product name as
    /// given; elsewhere the lookup root is combined with the lowercased product name.
    /// </summary>
    private static string GetBaseDirectory() {
        if (OperatingSystem.IsWindows()) {
            return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Program.ProductName);
        }
        return System.IO.Path.Combine(StringLookup.Get(1219256748), Program.ProductName.ToLower());
    }

    /// <summary>
    /// CreateDirectory also creates missing parent folders; null is returned instead of throwing so
    /// every path property can report failure the same way.
    /// </summary>
    private static string EnsureDirectory(string path) {
        if (System.IO.Directory.Exists(path)) {
            return path;
        }
        try {
            System.IO.Directory.CreateDirectory(path);
            return path;
        } catch (System.Exception ex) {
            Serilog.Log.Error(StringLookup.Get(1219256767) + path + StringLookup.Get(1219256730) + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Resolves to the same folder as SettingsDirectory, so the data file and the settings file
    /// differ only by file name.
    /// </summary>
    private static string DataDirectory {
        get {
            return EnsureDirectory(GetBaseDirectory());
        }
    }

    private static string DataFilePath {
        get {
            string directory = DataDirectory;
            if (directory != null) {
                return System.IO.Path.Combine(directory, StringLookup.Get(1219256672));
            }
            return null;
        }
    }

    private static string SettingsDirectory {
        get {
            return EnsureDirectory(GetBaseDirectory());
        }
    }

    private static string SettingsFilePath {
        get {
            string directory = SettingsDirectory;
            if (directory != null) {
                return System.IO.Path.Combine(directory, StringLookup.Get(1219263540));
            }
            return null;
        }
    }

    /// <summary>
    /// Each access checks, and if needed creates, the log subfolder under the base directory.
    /// </summary>
    internal static string LogDirectory {
        get {
            return EnsureDirectory(System.IO.Path.Combine(GetBaseDirectory(), StringLookup.Get(1219263966)));
        }
    }

    internal static string LogFilePath {
        get {
            string directory = LogDirectory;
            if (directory != null) {
                return System.IO.Path.Combine(directory, StringLookup.Get(1219256690));
            }
            return null;
        }
    }

    /// <summary>
    /// When the log directory is unusable, this falls back to a file in the system temp folder,
    /// so the result is never null.
    /// </summary>
    internal static string ResolveLogFilePath() {
        string path = LogFilePath;
        if (path == null) {
            // Used only when the log folder cannot be created, so logging still has a writable
            // location.
            path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Program.ProductName.ToLower() + StringLookup.Get(1219256645));
        }
        return path;
    }

    /// <summary>
    /// Like the other directory properties, this touches the file system on every access and gives
    /// null if the folder cannot be made.
    /// </summary>
    internal static string FontsDirectory {
        get {
            return EnsureDirectory(System.IO.Path.Combine(GetBaseDirectory(), StringLookup.Get(1219256661)));
        }
    }

    internal static string ImagesDirectory {
        get {
            return EnsureDirectory(System.IO.Path.Combine(GetBaseDirectory(), StringLookup.Get(1219256665)));
        }
    }

    /// <summary>
    /// A missing file, an unreadable file and one whose root is not an object end in defaults that
    /// are saved at once. Text that does not parse gives null, which loads as defaults without a
    /// save. A parsed file is returned without being written back.
    /// </summary>
    public static AppSettings Load() {
        string path = SettingsFilePath;
        if (path == null) {
            // No folder means no save is attempted here, so defaults are returned in memory only.
            Serilog.Log.Error(StringLookup.Get(1219256616));
            return new AppSettings();
        }
        try {
            if (System.IO.File.Exists(path)) {
                string json = System.IO.File.ReadAllText(path);
                return FromHashtable((System.Collections.Hashtable) JsonHelper.Parse(json));
            }
        } catch (System.Exception ex) {
            Serilog.Log.Error(StringLookup.Get(1219257075) + ex.Message);
        }
        // The file is written here so that a later Load finds it and parses it instead of
        // rebuilding defaults.
        AppSettings settings = new AppSettings();
        settings.Save();
        return settings;
    }

    /// <summary>
    /// Overwrites the whole settings file from the current fields; errors are logged rather than
    /// thrown.
    /// </summary>
    public void Save() {
        string path = SettingsFilePath;
        if (path == null) {
            Serilog.Log.Error(StringLookup.Get(1219257048));
            return;
        }
        try {
            string json = JsonHelper.Serialize(ToHashtable(this));
            System.IO.File.WriteAllText(path, json);
        } catch (System.Exception ex) {
            Serilog.Log.Error(StringLookup.Get(1219256943) + ex.Message);
        }
    }

    /// <summary>
    /// Keys here must match the keys read in FromHashtable, since a key present in only one of them
    /// is lost on a round trip.
    /// </summary>
    public static System.Collections.Hashtable ToHashtable(AppSettings settings) {
        System.Collections.Hashtable table = new System.Collections.Hashtable();
        table[StringLookup.Get(1219262923)] = settings.GetPort();
        table[StringLookup.Get(1219262950)] = settings.GetDpi();
        table[StringLookup.Get(1219262956)] = settings.GetLabelWidth();
        table[StringLookup.Get(1219262942)] = settings.GetForceLabelWidth();
        table[StringLookup.Get(1219262973)] = settings.GetLabelHeight();
        table[StringLookup.Get(1219262888)] = settings.GetForceLabelHeight();
        table[StringLookup.Get(1219262851)] = settings.GetRibbonColor();
        table[StringLookup.Get(1219262865)] = settings.GetLabelBackColor();
        table[StringLookup.Get(1219262817)] = settings.GetAntiAlias();
        table[StringLookup.Get(1219263209)] = settings.GetOutputTarget();
        // This stores the getter's result, so a blank save path is saved as the default path and
        // reads back non-blank after a round trip.
        table[StringLookup.Get(1219263226)] = settings.GetSavePath();
        table[StringLookup.Get(1219263179)] = settings.GetOutputFormat();
        table[StringLookup.Get(1219263153)] = settings.GetPostUrl();
        table[StringLookup.Get(1219263192)] = settings.GetCompressionQuality();
        table[StringLookup.Get(1219256919)] = settings.GetFontsJson();
        table[StringLookup.Get(1219256865)] = settings.GetImagesJson();
        table[StringLookup.Get(1219262833)] = settings.GetCodePage();
        return table;
    }

    /// <summary>
    /// Each key is converted in its own try block, so one bad value leaves that field at its
    /// default and the rest still load. A missing key reads as null, and Convert turns null into 0,
    /// false or an empty string rather than the default. For example, a file without the compression
    /// quality key loads 1 after the clamp, not 100.
    /// </summary>
    public static AppSettings FromHashtable(System.Collections.Hashtable table) {
        // Starts from the constructor defaults, which stay in place for any field whose conversion
        // throws.
        AppSettings settings = new AppSettings();
        try {
            // Convert rounds a floating value to the nearest integer, with halves going to the
            // even neighbour, so 47321.7 loads as 47322, while a non-numeric string throws and
            // keeps 47321.
            settings.SetPort(System.Convert.ToInt32(table[StringLookup.Get(1219262923)]));
        } catch {
        }
        try {
            settings.SetDpi(System.Convert.ToSingle(table[StringLookup.Get(1219262950)]));
        } catch {
        }
        try {
            settings.SetLabelWidth(System.Convert.ToSingle(table[StringLookup.Get(1219262956)]));
        } catch {
        }
        try {
            settings.SetForceLabelWidth(System.Convert.ToBoolean(table[StringLookup.Get(1219262942)]));
        } catch {
        }
        try {
            settings.SetLabelHeight(System.Convert.ToSingle(table[StringLookup.Get(1219262973)]));
        } catch {
        }
        try {
            settings.SetForceLabelHeight(System.Convert.ToBoolean(table[StringLookup.Get(1219262888)]));
        } catch {
        }
        try {
            settings.SetRibbonColor(System.Convert.ToString(table[StringLookup.Get(1219262851)]));
        } catch {
        }
        try {
            settings.SetLabelBackColor(System.Convert.ToString(table[StringLookup.Get(1219262865)]));
        } catch {
        }
        try {
            settings.SetAntiAlias(System.Convert.ToBoolean(table[StringLookup.Get(1219262817)]));
        } catch {
        }
        try {
            settings.SetOutputTarget(System.Convert.ToString(table[StringLookup.Get(1219263209)]));
        } catch {
        }
        try {
            // Convert.ToString maps a missing key to an empty string, which GetSavePath then
            // reports as the default path.
            settings.SetSavePath(System.Convert.ToString(table[StringLookup.Get(1219263226)]));
        } catch {
        }
        try {
            settings.SetOutputFormat(System.Convert.ToString(table[StringLookup.Get(1219263179)]));
        } catch {
        }
        try {
            settings.SetPostUrl(System.Convert.ToString(table[StringLookup.Get(1219263153)]));
        } catch {
        }
        try {
            settings.SetCompressionQuality(System.Convert.ToInt32(table[StringLookup.Get(1219263192)]));
        } catch {
        }
        try {
            settings.SetFontsJson(System.Convert.ToString(table[StringLookup.Get(1219256919)]));
        } catch {
        }
        try {
            settings.SetImagesJson(System.Convert.ToString(table[StringLookup.Get(1219256865)]));
        } catch {
        }
        try {
            settings.SetCodePage(System.Convert.ToInt32(table[StringLookup.Get(1219262833)]));
        } catch {
        }
        return settings;
    }

    private static string ToHex(byte[] data) {
        // The capacity is only a starting size; the builder grows as each byte's formatted text is
        // appended in array order.
        System.Text.StringBuilder builder = new System.Text.StringBuilder(data.Length);
        for (int index = 0; index < data.Length; index++) {
            builder.Append(data[index].ToString(StringLookup.Get(1219256838)));
        }
        return builder.ToString();
    }
}

/// <summary>
/// The content type and file extension start from fixed lookup values, and the page list is
/// replaced, not copied, by SetPages.
/// </summary>
internal sealed class MultipartBody {
    /// <summary>
    /// Each entry is one byte array, and the list keeps the order in which pages were added.
    /// </summary>
    private System.Collections.Generic.List<byte[]> pages = new System.Collections.Generic.List<byte[]>();
    private string contentType = StringLookup.Get(1219259518);
    private string fileExtension = StringLookup.Get(1219259874);

    public MultipartBody() {
    }

    internal System.Collections.Generic.List<byte[]> GetPages() {
        return pages;
    }

    /// <summary>
    /// Passing null is stored as is, so GetPages then returns null.
    /// </summary>
    internal void SetPages(System.Collections.Generic.List<byte[]> value) {
        pages = value;
    }

    internal string GetContentType() {
        return contentType;
    }

    internal void SetContentType(string value) {
        contentType = value;
    }

    internal string GetFileExtension() {
        return fileExtension;
    }

    internal void SetFileExtension(string value) {
        fileExtension = value;
    }
}

/// <summary>
/// Any method that takes one UploadRequest and returns an int fits this delegate.
/// </summary>
internal delegate int RequestHandler(UploadRequest request);

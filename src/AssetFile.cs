/// <summary>
/// Holds the name, content type and base64 content as given. No setter checks its value, so null
/// and empty strings are kept.
/// </summary>
internal sealed class AssetFile
{
    private string name;
    private string contentType;
    private string content;
    public AssetFile(string name, string contentType, string content)
    {
        SetContentType(contentType);
        SetContent(content);
        SetName(name);
    }
    internal string GetName()
    {
        return name;
    }
    internal void SetName(string value)
    {
        name = value;
    }
    internal string GetContentType()
    {
        return contentType;
    }
    internal void SetContentType(string value)
    {
        contentType = value;
    }
    internal string GetContent()
    {
        return content;
    }
    internal void SetContent(string value)
    {
        content = value;
    }
}

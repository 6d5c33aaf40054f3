/// <summary>
/// Holds name, owner and scope as given. No setter checks its value, so null and empty strings are
/// kept.
/// </summary>
internal sealed class AssetFile
{
    private string name;
    private string owner;
    private string scope;
    public AssetFile(string name, string owner, string scope)
    {
        SetOwner(owner);
        SetScope(scope);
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
    internal string GetOwner()
    {
        return owner;
    }
    internal void SetOwner(string value)
    {
        owner = value;
    }
    internal string GetScope()
    {
        return scope;
    }
    internal void SetScope(string value)
    {
        scope = value;
    }
}

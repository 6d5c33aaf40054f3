using System.Reflection;

/// <summary>
/// The product name and version that the project file gives the assembly.
/// </summary>
internal static class AppInfo
{
    internal static string GetProductName()
    {
        return typeof(AppInfo).Assembly.GetCustomAttribute<AssemblyProductAttribute>().Product;
    }

    internal static string GetVersion()
    {
        return typeof(AppInfo).Assembly.GetName().Version.ToString(3);
    }
}

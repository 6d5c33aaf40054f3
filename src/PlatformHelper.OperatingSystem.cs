/*
 * Reports which operating system the process runs on by wrapping RuntimeInformation.IsOSPlatform
 * for Windows, Linux, macOS, FreeBSD or any platform the caller passes.
 */
using Microsoft.Win32;
using System.Runtime.InteropServices;

sealed partial class PlatformHelper
{
    public static bool IsWindows()
    {
        return RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
    }

    public static bool IsLinux()
    {
        return RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
    }

    public static bool IsMacOS()
    {
        return RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
    }

    public static bool IsFreeBSD()
    {
        return RuntimeInformation.IsOSPlatform(OSPlatform.FreeBSD);
    }

    /// <summary>
    /// Lets callers test a platform that has no named helper here.
    /// </summary>
    public static bool IsPlatform(OSPlatform platform)
    {
        return RuntimeInformation.IsOSPlatform(platform);
    }
}

/// <summary>
/// Stand-in for the program's hidden string table, which is not restored: every code reads as its
/// own number, so each lookup gives the code as text.
/// </summary>
internal static class StringLookup
{
    internal static string Get(int code)
    {
        return code.ToString();
    }
}

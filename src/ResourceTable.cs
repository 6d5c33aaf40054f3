/*
 * Holds two AssetFile entries built from looked-up strings, plus static text templates that are
 * also fetched through StringLookup.
 */
using System;
using System.Collections.Generic;
using System.Text;

internal sealed class ResourceTable
{
    internal List<AssetFile> Entries = new List<AssetFile>();

    public ResourceTable()
    {
        Entries.Add(new AssetFile(StringLookup.Get(1219263986), StringLookup.Get(1219259585), StringLookup.Get(1219256847)));
        // The third argument is the Base64 form of PayloadText's UTF-8 bytes. PayloadText is a
        // static field, so it is set before this constructor runs.
        Entries.Add(new AssetFile(StringLookup.Get(1219263936), StringLookup.Get(1219255310), Convert.ToBase64String(Encoding.UTF8.GetBytes(PayloadText))));
    }

    internal static string FirstKey = StringLookup.Get(1219255313);

    internal static string InfoPageTemplate = StringLookup.Get(1219255754);

    internal static string LogViewTemplate = StringLookup.Get(1219234206);

    internal static string AboutPageTemplate = StringLookup.Get(1219232700);

    internal static string PayloadText = StringLookup.Get(1219275410);
}

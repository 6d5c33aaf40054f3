/*
 * Tests how JsonHelper parses and serializes and how AppSettings.FromHashtable treats missing and
 * low values. Succeeded and GetErrorIndex report on the most recent Parse call, so each check
 * reads the state left by the call just before it.
 */
using System.Collections;
using Xunit;

// Under the string stand-in JsonHelper's whitespace and digits are hidden: these texts hold no
// space and no number outside a string.
public class JsonHelperTests
{
    [Fact]
    public void ParsesObjectsHoldingArraysStringsAndKeywords()
    {
        // "name" appears twice, and the later value must win.
        Hashtable parsed = (Hashtable)JsonHelper.Parse("{\"list\":[\"a\",null,{}],\"name\":\"b\",\"name\":\"last\"}");
        ArrayList list = (ArrayList)parsed["list"];
        Assert.Equal("a", list[0]);
        Assert.Null(list[1]);
        Assert.Empty((Hashtable)list[2]);
        Assert.Equal("last", parsed["name"]);
        Assert.True(JsonHelper.Succeeded());
    }

    [Fact]
    public void ParsesStringEscapes()
    {
        Assert.Equal("say \"hi\" \\ \u00e9/", JsonHelper.Parse("\"say \\\"hi\\\" \\\\ \\u00e9\\/\\x\""));
    }

    [Fact]
    public void UnterminatedStringParsesAsNull()
    {
        Assert.Null(JsonHelper.Parse("\"open"));
        Assert.False(JsonHelper.Succeeded());
        // A backslash at the very end, inside an array, also leaves the string unterminated.
        Assert.Null(JsonHelper.Parse("[\"open\\"));
        Assert.False(JsonHelper.Succeeded());
    }

    [Fact]
    public void FailureInsideArrayOrObjectFailsWholeParse()
    {
        // An object with a key but no colon, nested in an array, makes the whole parse fail.
        Assert.Null(JsonHelper.Parse("[\"a\",{\"b\"}]"));
        Assert.False(JsonHelper.Succeeded());
        Assert.Null(JsonHelper.Parse("{\"a\":[\"b\""));
        Assert.False(JsonHelper.Succeeded());
    }

    [Fact]
    public void SerializeGivesNullForNestedValueItCannotWrite()
    {
        Hashtable table = new Hashtable();
        // new object() is nested one level down in a list, and that is enough to make the whole
        // result null.
        table["list"] = new ArrayList { "a", new object() };
        Assert.Null(JsonHelper.Serialize(table));
    }

    [Fact]
    public void ErrorIndexMarksFailureAndResetsOnSuccess()
    {
        // The stray ']' fails at index 0.
        Assert.Null(JsonHelper.Parse("]"));
        Assert.Equal(0, JsonHelper.GetErrorIndex());
        Assert.False(JsonHelper.Succeeded());

        // A successful parse sets the error index back to -1.
        JsonHelper.Parse("[]");
        Assert.Equal(-1, JsonHelper.GetErrorIndex());
    }
}

public class AppSettingsTests
{
    [Fact]
    public void MissingKeysLoadAsEmptyValuesNotDefaults()
    {
        // An empty table gives port 0 and an empty ribbon colour, while compression quality still
        // reads 1.
        AppSettings settings = AppSettings.FromHashtable(new Hashtable());
        Assert.Equal(0, settings.GetPort());
        Assert.Equal(string.Empty, settings.GetRibbonColor());
        Assert.Equal(1, settings.GetCompressionQuality());
    }

    [Fact]
    public void CompressionQualityIsRaisedToOne()
    {
        Hashtable table = new Hashtable();
        // -5 is raised to 1, and 7, already above that floor, is kept.
        table[StringLookup.Get(1219263192)] = -5;
        Assert.Equal(1, AppSettings.FromHashtable(table).GetCompressionQuality());
        table[StringLookup.Get(1219263192)] = 7;
        Assert.Equal(7, AppSettings.FromHashtable(table).GetCompressionQuality());
    }
}

/// <summary>
/// Converts JSON text into Hashtable, ArrayList, string, double, Boolean and null values, and
/// converts such values back into JSON text. Parse turns the text into a char array and passes it
/// to ParseValue, which peeks at one token and hands off to ParseObject, ParseArray, ParseString or
/// ParseNumber; these call back into ParseValue for nested values, and all of them move one shared
/// index forward by reference. Every static entry point works through one shared instance, so
/// Succeeded, GetErrorIndex and GetErrorContext describe whichever Parse call ran last. Serialize
/// walks a value tree through SerializeValue and returns null if any value in it has no JSON form.
/// </summary>
internal sealed class JsonHelper
{
    /// <summary>
    /// Token codes returned by NextToken and PeekToken. TokenNone means either the end of the input
    /// or a character that starts no known token.
    /// </summary>
    private const int TokenNone = 0;
    private const int TokenCurlyOpen = 1;
    private const int TokenCurlyClose = 2;
    private const int TokenSquaredOpen = 3;
    private const int TokenSquaredClose = 4;
    private const int TokenColon = 5;
    private const int TokenComma = 6;
    private const int TokenString = 7;
    private const int TokenNumber = 8;
    private const int TokenTrue = 9;
    private const int TokenFalse = 10;
    private const int TokenNull = 11;

    /// <summary>
    /// -1 means the last Parse succeeded. Otherwise it holds the index the parser had reached when
    /// it failed.
    /// </summary>
    protected int errorIndex = -1;

    /// <summary>
    /// Kept only so that GetErrorContext can cut a snippet around errorIndex after Parse has
    /// returned.
    /// </summary>
    protected string sourceText = string.Empty;

    public JsonHelper() { }

    /// <summary>
    /// The single instance behind all static methods, so error state from one Parse call is
    /// replaced by the next.
    /// </summary>
    protected static JsonHelper instance = new JsonHelper();

    public static object Parse(string jsonString)
    {
        // A null input returns null and leaves errorIndex and sourceText as the previous call set
        // them.
        if (jsonString != null)
        {
            // Stored before parsing starts, so that GetErrorContext reads the same text that
            // errorIndex points into.
            instance.sourceText = jsonString;
            //Parse the JSON string
            char[] chars = jsonString.ToCharArray();
            int index = 0;
            bool success = true;
            // Only one value is parsed. Any text after it is never examined, so it does not affect
            // success or errorIndex.
            object value = instance.ParseValue(chars, ref index, ref success);
            if (success)
            {
                instance.errorIndex = -1;
            }
            else
            {
                // Records how far the shared index got before the failing nested parse returned,
                // not necessarily the first bad character.
                instance.errorIndex = index;
            }
            // On failure this is usually null, although success can still be false here after a
            // partial result.
            return value;
        }
        return null;
    }

    public static string Serialize(object objectToSerialize)
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder(2000);
        // On failure the builder may hold partial text, which is discarded by returning null.
        if (instance.SerializeValue(objectToSerialize, sb))
        {
            return sb.ToString();
        }

        return null;
    }

    public static bool Succeeded()
    {
        return instance.errorIndex == -1;
    }

    public static int GetErrorIndex()
    {
        return instance.errorIndex;
    }

    /// <summary>
    /// Returns up to five characters before the error index and fifteen after it, clamped to the
    /// text. For example, with errorIndex 3 and 10 characters of text, start goes from -2 to 0 and
    /// end goes from 18 to 9, giving Substring(0, 10).
    /// </summary>
    public static string GetErrorContext()
    {
        if (instance.errorIndex == -1)
        {
            return string.Empty;
        }

        int start = instance.errorIndex - 5;
        int end = instance.errorIndex + 15;

        if (start < 0)
            start = 0;

        if (end >= instance.sourceText.Length)
            end = instance.sourceText.Length - 1;

        return instance.sourceText.Substring(start, end - start + 1);
    }

    protected System.Collections.Hashtable ParseObject(char[] json, ref int index)
    {
        System.Collections.Hashtable obj = new System.Collections.Hashtable();
        // Consumes the opening brace. The caller only peeked at it.
        NextToken(json, ref index);

        //{
        bool done = false;
        while (!done)
        {
            // Peeks rather than consumes, so ParseString and ParseValue can read a member or value
            // from its first character.
            int tokenValue = PeekToken(json, index);
            if (tokenValue == TokenNone)
            {
                //ERROR
                return null;
            }
            else if (tokenValue == TokenComma)
            {
                //NEXT!
                NextToken(json, ref index);
            }
            else if (tokenValue == TokenCurlyClose)
            {
                //END OBJECT
                NextToken(json, ref index);
                return obj;
            }
            else
            {
                //NAME = VALUE 
                string name = ParseString(json, ref index);
                if (name == null)
                {
                    //ERROR
                    return null;
                }
                // : = VALUE
                tokenValue = NextToken(json, ref index);
                if (tokenValue != TokenColon)
                {
                    //ERROR
                    return null;
                }
                bool success = true;
                object value = ParseValue(json, ref index, ref success);
                if (!success)
                {
                    //ERROR
                    return null;
                }
                // A repeated key overwrites the earlier one, so the last value for a name wins.
                obj[name] = value;
            }
        }

        return obj;
    }

    /// <summary>
    /// Works the same way as ParseObject, but collects values in order until a closing square
    /// bracket.
    /// </summary>
    protected System.Collections.ArrayList ParseArray(char[] json, ref int index)
    {
        System.Collections.ArrayList list = new System.Collections.ArrayList();

        //[
        NextToken(json, ref index);

        bool done = false;

        while (!done)
        {
            int tokenValue = PeekToken(json, index);
            if (tokenValue == TokenNone)
            {
                //ERROR
                return null;
            }
            else if (tokenValue == TokenComma)
            {
                //NEXT!
                NextToken(json, ref index);
            }
            else if (tokenValue == TokenSquaredClose)
            {
                //END ARRAY
                NextToken(json, ref index);
                break;
            }
            else
            {
                //VALUE
                bool success = true;
                object value = ParseValue(json, ref index, ref success);

                if (!success)
                    return null;

                list.Add(value);
            }
        }

        return list;
    }

    protected object ParseValue(char[] json, ref int index, ref bool success)
    {
        // Dispatches on the next token without consuming it. Each branch then consumes its own
        // token, or the whole value in the case of containers, strings and numbers.
        switch (PeekToken(json, index))
        {
            case TokenCurlyOpen:
                System.Collections.Hashtable obj = ParseObject(json, ref index);
                success = obj != null;
                return obj;
            case TokenSquaredOpen:
                System.Collections.ArrayList list = ParseArray(json, ref index);
                success = list != null;
                return list;
            case TokenString:
                string str = ParseString(json, ref index);
                success = str != null;
                return str;
            case TokenNumber:
                // ParseNumber throws FormatException for text that does not parse, such as a lone
                // minus sign. This becomes success = false instead of an exception from Parse.
                try
                {
                    return ParseNumber(json, ref index);
                }
                catch (System.FormatException)
                {
                    success = false;
                    return null;
                }
            case TokenTrue:
                // The literal is consumed here, because PeekToken only looked ahead.
                NextToken(json, ref index);
                return System.Boolean.Parse(StringLookup.Get(1219262351));
            case TokenFalse:
                NextToken(json, ref index);
                return System.Boolean.Parse(StringLookup.Get(1219262354));
            case TokenNull:
                NextToken(json, ref index);
                return null;
            // Punctuation where a value is expected is a syntax error.
            case TokenCurlyClose:
            case TokenSquaredClose:
            case TokenColon:
            case TokenComma:
                success = false;
                return null;
        }

        success = false;
        return null;
    }

    protected string ParseString(char[] json, ref int index)
    {
        System.Text.StringBuilder s = new System.Text.StringBuilder();
        // The character skipped next is taken to be the opening quote, because callers only reach
        // this after a string token was peeked, or for object names.
        SkipWhitespace(json, ref index);

        // "
        char c = json[index++];

        bool complete = false;
        while (!complete)
        {
            // Running out of input before the closing quote leaves complete false, so the method
            // returns null.
            if (index == json.Length)
                break;

            c = json[index++];
            if (c == '"')
            {
                complete = true;
                break;
            }
            else if (c == '\\')
            {
                if (index == json.Length)
                    break;
                c = json[index++];
                // Any escaped character other than the ones listed, and other than u, appends
                // nothing and is skipped.
                if (c == '"')
                    s.Append('"');
                else if (c == '\\')
                    s.Append('\\');
                else if (c == '/')
                    s.Append('/');
                else if (c == 'b')
                    s.Append('\b');
                else if (c == 'f')
                    s.Append('\f');
                else if (c == 'n')
                    s.Append('\n');
                else if (c == 'r')
                    s.Append('\r');
                else if (c == 't')
                    s.Append('\t');
                else if (c == 'u')
                {
                    int remainingLength = json.Length - index;
                    if (remainingLength < 4)
                        break;
                    char[] unicodeString = new char[4];
                    System.Array.Copy(json, index, unicodeString, 0, 4);
                    // Exactly four hex digits are read, and any that is not hex leaves the string
                    // incomplete. One escape yields one char, so a surrogate pair needs two
                    // consecutive escapes.
                    if (!System.UInt32.TryParse(new string(unicodeString), System.Globalization.NumberStyles.HexNumber, null, out uint codePoint))
                        break;
                    s.Append((char)codePoint);

                    // The four hex digits were only copied, so the index is moved past them here.
                    index += 4;
                }
            }
            else
            {
                s.Append(c);
            }
        }

        if (!complete)
            return null;

        return s.ToString();
    }

    protected double ParseNumber(char[] json, ref int index)
    {
        SkipWhitespace(json, ref index);

        // The number runs from the current index through the last character that FindNumberEnd
        // accepts.
        int lastIndex = FindNumberEnd(json, index);
        int charLength = (lastIndex - index) + 1;

        char[] numberCharArray = new char[charLength];
        System.Array.Copy(json, index, numberCharArray, 0, charLength);
        // Leaves the index on the first character after the number. For example, if positions 4 to
        // 6 are accepted, lastIndex is 6, charLength is 3 and the index becomes 7.
        index = lastIndex + 1;
        // Invariant culture means the text is read the same way on every machine, whatever the
        // current culture's decimal separator.
        return System.Double.Parse(new string(numberCharArray), System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Moves forward while each character appears in a looked-up character set, then returns the
    /// position of the last accepted character. If the first character is not accepted, the result
    /// is index - 1.
    /// </summary>
    protected int FindNumberEnd(char[] json, int index)
    {
        int lastIndex = index;
        for (; lastIndex < json.Length && StringLookup.Get(1219262310).IndexOf(json[lastIndex]) != -1; lastIndex++)
        {
        }
        return lastIndex - 1;
    }

    protected void SkipWhitespace(char[] json, ref int index)
    {
        while (index < json.Length)
        {
            // The set of characters to skip comes from a lookup and is fetched again for each
            // character.
            string word_break = StringLookup.Get(1219262320);

            if (word_break.IndexOf(json[index]) == -1)
            {
                break;
            }
            index++;
        }
    }

    protected int PeekToken(char[] json, int index)
    {
        // Works on a copy of the index, so the caller's position stays unchanged.
        int saveIndex = index;
        return NextToken(json, ref saveIndex);
    }

    protected int NextToken(char[] json, ref int index)
    {
        SkipWhitespace(json, ref index);
        if (index == json.Length)
        {
            //reached end of input
            return TokenNone;
        }

        // The character is consumed. For strings and numbers the token names only the first
        // character, so callers peek first and then parse the full value from the same position.
        char c = json[index++];
        switch (c)
        {
            case '{':
                return TokenCurlyOpen;
            case '}':
                return TokenCurlyClose;
            case '[':
                return TokenSquaredOpen;
            case ']':
                return TokenSquaredClose;
            case ',':
                return TokenComma;
            case '"':
                return TokenString;
            case '0':
            case '1':
            case '2':
            case '3':
            case '4':
            case '5':
            case '6':
            case '7':
            case '8':
            case '9':
            case '-':
                return TokenNumber;
            case ':':
                return TokenColon;
        }

        // Gives back the consumed character so that the keyword checks below start at the
        // keyword's first letter.
        index--;

        int remainingLength = json.Length - index;

        //false
        if (remainingLength >= 5)
        {
            if (json[index] == 'f' &&
                json[index + 1] == 'a' &&
                json[index + 2] == 'l' &&
                json[index + 3] == 's' &&
                json[index + 4] == 'e')
            {
                index += 5;
                return TokenFalse;
            }
        }

        //true
        if (remainingLength >= 4)
        {
            if (json[index] == 't' &&
                json[index + 1] == 'r' &&
                json[index + 2] == 'u' &&
                json[index + 3] == 'e')
            {
                index += 4;
                return TokenTrue;
            }
        }

        //null
        if (remainingLength >= 4)
        {
            if (json[index] == 'n' &&
                json[index + 1] == 'u' &&
                json[index + 2] == 'l' &&
                json[index + 3] == 'l')
            {
                index += 4;
                return TokenNull;
            }
        }

        return TokenNone;
    }

    /// <summary>
    /// A Hashtable becomes an object and an ArrayList becomes an array. Any other value returns
    /// false and appends nothing.
    /// </summary>
    protected bool SerializeContainer(object value, System.Text.StringBuilder builder)
    {
        if (value is System.Collections.Hashtable)
        {
            return SerializeObject((System.Collections.Hashtable)value, builder);
        }

        return value is System.Collections.ArrayList && SerializeArray((System.Collections.ArrayList)value, builder);
    }

    protected bool SerializeObject(System.Collections.Hashtable obj, System.Text.StringBuilder builder)
    {
        builder.Append('{');
        System.Collections.IDictionaryEnumerator e = obj.GetEnumerator();
        bool pendingSeparator = false;

        while (e.MoveNext())
        {
            // Keys are written with ToString as JSON strings. The order follows the Hashtable
            // enumeration, which need not match the order of insertion.
            string key = e.Key.ToString();
            object value = e.Value;

            // A separator goes before every member except the first.
            if (pendingSeparator)
                builder.Append(StringLookup.Get(1219262279));

            SerializeString(key, builder);
            builder.Append(':');
            if (!SerializeValue(value, builder))
            {
                // Returns at once, leaving the builder with an unclosed object. Serialize then
                // discards the text.
                return false;
            }

            pendingSeparator = true;
        }

        builder.Append('}');
        return true;
    }

    protected bool SerializeArray(System.Collections.ArrayList array, System.Text.StringBuilder builder)
    {
        builder.Append('[');
        bool pendingSeparator = false;
        for (int i = 0; i < array.Count; i++)
        {
            object value = array[i];

            if (pendingSeparator)
                builder.Append(StringLookup.Get(1219262279));

            if (!SerializeValue(value, builder))
            {
                return false;
            }

            pendingSeparator = true;
        }

        builder.Append(']');
        return true;
    }

    protected bool SerializeValue(object value, System.Text.StringBuilder builder)
    {
        // Strings are tested before IsNumber, so a numeric string such as "12" stays a JSON
        // string.
        if (value is string)
        {
            SerializeString((string)value, builder);
        }
        else if (value is System.Collections.Hashtable)
        {
            return SerializeObject((System.Collections.Hashtable)value, builder);
        }
        else if (value is System.Collections.ArrayList)
        {
            return SerializeArray((System.Collections.ArrayList)value, builder);
        }
        else if (IsNumber(value))
        {
            SerializeNumber(System.Convert.ToDouble(value), builder);
        }
        else if ((value is System.Boolean) && ((System.Boolean)value) == true)
        {
            builder.Append(StringLookup.Get(1219264488));
        }
        else if ((value is System.Boolean) && ((System.Boolean)value) == false)
        {
            builder.Append(StringLookup.Get(1219264484));
        }
        else if (value == null)
        {
            builder.Append(StringLookup.Get(1219262284));
        }
        else
            return false;

        return true;
    }

    protected void SerializeString(string str, System.Text.StringBuilder builder)
    {
        builder.Append('"');
        char[] charArray = str.ToCharArray();
        for (int i = 0; i < charArray.Length; i++)
        {
            char c = charArray[i];
            if (c == '"')
            {
                builder.Append(StringLookup.Get(1219262291));
            }
            else if (c == '\\')
            {
                builder.Append(StringLookup.Get(1219264343));
            }
            else if (c == '\b')
            {
                builder.Append(StringLookup.Get(1219262296));
            }
            else if (c == '\f')
            {
                builder.Append(StringLookup.Get(1219262241));
            }
            else if (c == '\n')
            {
                builder.Append(StringLookup.Get(1219262262));
            }
            else if (c == '\r')
            {
                builder.Append(StringLookup.Get(1219262271));
            }
            else if (c == '\t')
            {
                builder.Append(StringLookup.Get(1219262212));
            }
            else
            {
                // Printable ASCII characters, codes 32 to 126, are written as they are. Every
                // other character is written as a looked-up prefix followed by at least four
                // lower-case hex digits. For example, code 233 becomes e9 and is padded to 00e9.
                int codepoint = System.Convert.ToInt32(c);
                if ((codepoint >= 32) && (codepoint <= 126))
                {
                    builder.Append(c);
                }
                else
                {
                    builder.Append(StringLookup.Get(1219262221) + System.Convert.ToString(codepoint, 16).PadLeft(4, '0'));
                }
            }
        }

        builder.Append('"');
    }

    protected void SerializeNumber(double value, System.Text.StringBuilder builder)
    {
        // Invariant culture keeps the output from depending on the machine's culture, which
        // matters because JSON requires a dot as the decimal separator.
        builder.Append(System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
    }

    protected bool IsNumber(object value)
    {
        // Uses the current culture, unlike ParseNumber. Any exception, including the one from
        // ToString on null, counts as not a number.
        try
        {
            double.Parse(value.ToString());
            return true;
        }
        catch (System.Exception)
        {
            return false;
        }
    }
}

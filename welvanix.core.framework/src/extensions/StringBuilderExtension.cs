/*
 * Adds ordinal substring search to StringBuilder. It compares character by character, which avoids
 * converting the builder to a string.
 */
using System;
using System.Text;

namespace welvanix.core.framework.extensions;

public static class StringBuilderExtension
{
    public static int IndexOf(this StringBuilder text, string value, int startIndex)
    {
        var valueLength = value.Length;
        // This is the last start position where the value still fits. Example: text length 10 and
        // value length 3 allow starts 0 to 7.
        var textLength = text.Length - valueLength + 1;
        for (var i = startIndex; i < textLength; i++)
        {
            if (text[i] == value[0])
            {
                int j;
                for (j = 1; j < valueLength; j++)
                {
                    if (text[i + j] != value[j])
                        break;
                }

                if (j == valueLength)
                    return i;
            }
        }

        return -1;
    }

    public static int LastIndexOf(this StringBuilder text, string value, int startIndex)
    {
        var valueLength = value.Length;
        // The search starts at startIndex, or earlier if needed so that the value fits. It then
        // moves backward and returns the rightmost match found.
        for (var x = Math.Min(startIndex, text.Length - valueLength); x >= 0; x--)
        {
            if (text[x] == value[0])
            {
                int j;
                for (j = 1; j < valueLength; j++)
                {
                    if (text[x + j] != value[j])
                        break;
                }

                if (j == valueLength)
                    return x;
            }
        }

        return -1;
    }
}

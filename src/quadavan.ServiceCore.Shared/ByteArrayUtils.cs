/*
 * Byte-array helpers for matching a byte pattern at a fixed offset, searching for it inside a
 * bounded window, and converting between byte arrays and hexadecimal text. Find uses Array.IndexOf
 * to jump to each candidate first byte, then checks the remaining bytes one by one. The hex
 * helpers return null instead of throwing on null, empty or unparseable input.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace quadavan.ServiceCore.Shared;

public static class ByteArrayUtils
{
    /// <summary>
    /// No bounds check is made: startIndex + needle.Length must not exceed array.Length, or
    /// indexing throws. An empty needle matches at any start.
    /// </summary>
    public static bool Compare(byte[] array, byte[] needle, int startIndex)
    {
        int len = needle.Length;
        int i = 0, j = startIndex;

        while (i < len)
        {
            if (array[j] != needle[i])
            {
                return false;
            }
            ++i;
            ++j;
        }

        return true;
    }

    /// <summary>
    /// Searches sourceLength bytes from startIndex and returns the absolute index of the first
    /// match, or -1. needle must be non-empty because needle[0] is read. Example: array [1,2,1,3],
    /// needle [1,3], start 0, length 4. The first candidate at 0 fails on byte 2, so the window
    /// becomes 3 bytes starting at 1. The next candidate at 2 matches, and 2 is returned.
    /// </summary>
    public static int Find(byte[] array, byte[] needle, int startIndex, int sourceLength)
    {
        int len = needle.Length;

        while (sourceLength >= len)
        {
            // A count of sourceLength - len + 1 keeps candidates to positions where the whole
            // needle still fits in the window.
            int i = Array.IndexOf(array, needle[0], startIndex, sourceLength - len + 1);

            if (i == -1)
            {
                return -1;
            }

            int j = 0;
            int result = i;

            while (j < len)
            {
                if (array[result] != needle[j])
                {
                    break;
                }
                ++j;
                ++result;
            }

            if (j == len)
            {
                return i;
            }

            // Shrinks the window by the bytes skipped up to and including the failed candidate, so
            // the next search starts just after it.
            sourceLength -= (i - startIndex + 1);
            startIndex = i + 1;
        }

        // not found
        return -1;
    }

    public static string? ConvertByteArrayToHexString(this byte[]? bytes)
    {
        return bytes == null ? null : Convert.ToHexString(bytes);
    }

    public static byte[]? ConvertHexStringToByteArray(this string? hexStr)
    {
        try
        {
            if (string.IsNullOrEmpty(hexStr))
            {
                return null;
            }

            // With spaces present, each space-separated token is parsed on its own, so a token may
            // hold one or two hex digits.
            if (hexStr.Contains(" "))
            {
                return hexStr.Split(' ')
                         .Select(item => Convert.ToByte(item, 16))
                         .ToArray();
            }

            var list = new List<byte>();
            // Without spaces, digits are read in pairs and an odd final digit is dropped, e.g.
            // "ABC" yields the single byte 0xAB.
            for (var i = 0; i < hexStr.Length - 1; i += 2)
            {
                var s = hexStr.Substring(i, 2);
                list.Add(Convert.ToByte(s, 16));
            }
            return list.ToArray();
        }
        catch (Exception e)
        {
            Console.WriteLine("ConvertHexStringToByteArray {0}",
                 e.ToString());
            return null;
        }
    }
}

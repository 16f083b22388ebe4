/*
 * Byte-array helpers: matching a byte sequence at a given offset, finding it inside a window of a
 * larger array, and turning hex text into bytes. Find uses Array.IndexOf to jump to candidates for
 * the needle's first byte, checks the remaining bytes, and narrows the window after each failed
 * candidate.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace quadavan.ServiceCommon.Helpers {
    public class ByteArrayUtils {
        /// <summary>
        /// There is no bounds check, so array must hold at least startIndex + needle.Length bytes
        /// or indexing throws. An empty needle returns true.
        /// </summary>
        public static bool Compare(byte[] array, byte[] needle, int startIndex) {
            int needleLen = needle.Length;
            for (int i = 0, j = startIndex; i < needleLen; i++, j++) {
                if (array[j] != needle[i]) return false;
            }

            return true;
        }

        /// <summary>
        /// Find needle from source array
        /// </summary>
        /// <param name="array">source data array</param>
        /// <param name="needle">array to find</param>
        /// <param name="startIndex">start position, zero based</param>
        /// <param name="sourceLength">length that want to search from start index</param>
        /// <returns>-1 if not found, found location in integer</returns>
        public static int Find(byte[] array, byte[] needle, int startIndex, int sourceLength) {
            int needleLen = needle.Length;

            // The needle must not be empty, because needle[0] is read unchecked. IndexOf only
            // scans positions where a whole needle still fits in the window.
            while (sourceLength >= needleLen) {
                // Look for first occurrence....
                int i = Array.IndexOf(array, needle[0], startIndex, sourceLength - needleLen + 1);
                if (i == -1) {
                    return -1;
                }

                // Check next bytes...
                int j;
                for (j = 0; j < needleLen; j++) {
                    if (array[i + j] != needle[j]) break;
                }

                if (j == needleLen) {
                    return i;
                }

                // Moves the window to just past the failed candidate. For example, with array
                // 1,2,1,3, needle 1,3, start 0 and length 4, candidate 0 fails, the window becomes
                // start 1 and length 3, and candidate 2 then matches.
                sourceLength -= i - startIndex + 1;
                startIndex = i + 1;
            }

            return -1;
        }

        public static byte[] ConvertHexStringToByteArray(string hexStr) {
            try {
                if (string.IsNullOrEmpty(hexStr)) {
                    return null;
                }

                // Spaced input parses each token in base 16, so "A 1B" gives 0x0A, 0x1B. Any bad
                // token lands in the catch, which returns null.
                if (hexStr.Contains(" ")) {
                    return hexStr.Split(' ').Select(item => Convert.ToByte(item, 16)).ToArray();
                }

                List<byte> result = new List<byte>();
                for (int i = 0; i < hexStr.Length - 1; i += 2) {
                    string hexCode = hexStr.Substring(i, 2);
                    result.Add(Convert.ToByte(hexCode, 16));
                }

                return result.ToArray();
            } catch (Exception e) {
                Console.WriteLine("ConvertHexStringToByteArray {0}", e.ToString());
                return null;
            }
        }
    }
}

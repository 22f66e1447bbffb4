/*
 * Rewrites a braced GUID string into a 32-character form by reversing the characters inside each
 * group, keeping the groups in order and splitting the last two groups into two-character pairs.
 */
using System;

namespace StubInstaller.MSIUninstaller.Services
{
    public class GUIDUtilities
    {
        public static string ReverseString(string szGUID)
        {
            char[] charArray = szGUID.ToCharArray();
            Array.Reverse(charArray);
            return new string(charArray);
        }

        /// <summary>
        /// Expects the braced form, since the offsets start after the opening brace, and a shorter
        /// string makes Substring throw; for example {12345678-ABCD-EF01-2345-6789ABCDEF01} gives
        /// 87654321DCBA10FE32547698BADCFE10.
        /// </summary>
        public static string CompressGUID(string szStandardGUID)
        {
            return ReverseString(szStandardGUID.Substring(1, 8)) +
            ReverseString(szStandardGUID.Substring(10, 4)) +
            ReverseString(szStandardGUID.Substring(15, 4)) +
            ReverseString(szStandardGUID.Substring(20, 2)) +
            ReverseString(szStandardGUID.Substring(22, 2)) +
            ReverseString(szStandardGUID.Substring(25, 2)) +
            ReverseString(szStandardGUID.Substring(27, 2)) +
            ReverseString(szStandardGUID.Substring(29, 2)) +
            ReverseString(szStandardGUID.Substring(31, 2)) +
            ReverseString(szStandardGUID.Substring(33, 2)) +
            ReverseString(szStandardGUID.Substring(35, 2));
        }

    }
}

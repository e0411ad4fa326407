/*
 * Finds the first occurrence of a byte pattern in a byte array using Knuth–Morris–Pratt matching.
 * computeFailure builds the prefix table on every call, and the scan never moves backwards through
 * data.
 */
namespace GARDELIX.CryptoProviders.Common
{
    public class KPMatch
    {
        public static int indexOf(byte[] data, byte[] pattern)
        {
            int[] failure = computeFailure(pattern);

            int j = 0;
            if (data.Length == 0) return -1;

            for (int i = 0; i < data.Length; i++)
            {
                // On a mismatch, j falls back to the longest proper prefix of the pattern that is
                // also a suffix of the bytes matched so far, so no data byte is read twice.
                while (j > 0 && pattern[j] != data[i]) { j = failure[j - 1]; }
                if (pattern[j] == data[i]) { j++; }
                if (j == pattern.Length)
                {
                    // i is the index of the last matched byte; for example, ABAB matched ending at
                    // i = 5 starts at 2.
                    return i - pattern.Length + 1;
                }
            }
            return -1;
        }

        public static int indexOf(byte[] data, byte[] pattern, int ofs)
        {
            int[] failure = computeFailure(pattern);

            int j = 0;
            if (data.Length == 0) return -1;

            // Scanning starts at ofs with no partial match, and the returned index is still an
            // absolute position in data.
            for (int i = ofs; i < data.Length; i++)
            {
                while (j > 0 && pattern[j] != data[i]) { j = failure[j - 1]; }
                if (pattern[j] == data[i]) { j++; }
                if (j == pattern.Length)
                {
                    return i - pattern.Length + 1;
                }
            }
            return -1;
        }
        /// <summary>
        /// failure[i] is the length of the longest proper prefix of pattern[0..i] that is also its
        /// suffix; for ABAB the table is [0,0,1,2].
        /// </summary>
        private static int[] computeFailure(byte[] pattern)
        {
            int[] failure = new int[pattern.Length];

            int j = 0;
            for (int i = 1; i < pattern.Length; i++)
            {
                while (j > 0 && pattern[j] != pattern[i]) j = failure[j - 1];
                if (pattern[j] == pattern[i]) j++;
                failure[i] = j;
            }

            return failure;
        }
    }
}

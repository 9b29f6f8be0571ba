namespace FrameworkClasses.Helpers
{
    /// <summary>
    /// Byte array helpers.
    /// </summary>
    public static class BufferHelpers
    {
        /// <summary>Tells whether two byte arrays hold the same bytes.</summary>
        /// <param name="first">The first array.</param>
        /// <param name="second">The second array.</param>
        /// <returns>True when both are null, or both have the same length and bytes.</returns>
        public static bool ByteArraysAreEqual(byte[] first, byte[] second)
        {
            if (first == null || second == null)
                return first == second;
            if (first.Length != second.Length)
                return false;

            for (int i = 0; i < first.Length; i++)
            {
                if (first[i] != second[i])
                    return false;
            }

            return true;
        }
    }
}

/*
 * Finds the first index of a byte or byte sequence at or after startPosition in an array,
 * returning -1 when there is no match.
 */
namespace FrameworkClasses.Buffers
{
    public static class BufferExtensions
    {
        public static int IndexOf(byte[] buffer, byte[] searchSequence, int startPosition = 0)
        {
            int k = 0;
            for (int i = startPosition; i < buffer.Length; i++)
            {
                if (buffer[i] == searchSequence[k])
                {
                    k++;
                    if (k == searchSequence.Length)
                    {
                        return i + 1 - searchSequence.Length;
                    }
                }
                else
                {
                    // Stepping back k, then the loop's i++, restarts at the byte after the partial
                    // match began; buffer {1,1,2} with sequence {1,2} returns 1.
                    i -= k;
                    k = 0;
                }
            }

            return -1;
        }

        public static int IndexOf(byte[] buffer, byte searchValue, int startPosition = 0)
        {
            for (int i = startPosition; i < buffer.Length; i++)
            {
                if (buffer[i] == searchValue)
                {
                    return i;
                }
            }

            return -1;
        }
    }
}

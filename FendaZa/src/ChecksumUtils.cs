/*
 * Adds the data as little-endian 32-bit words, wrapping modulo 2^32, with a trailing 1 to 3 bytes
 * read as one short little-endian value. It returns the two's-complement negation of that sum. A
 * buffer holding that negation as an aligned little-endian word therefore sums to zero, which is
 * what VerifyChecksum32 checks.
 */
namespace FendaZa
{
    class ChecksumUtils
    {
        public static uint CalculateChecksum32(byte[] data)
        {
            uint sum = 0;
            for (int i = 0; i < data.Length - (data.Length % 4); i += 4)
            {
                sum += (uint)(data[i] | (data[i + 1] << 8) | (data[i + 2] << 16) | (data[i + 3] << 24)) ;
            }
            switch (data.Length % 4)
            {
                case 1:
                    sum += data[data.Length - 1];
                    break;
                case 2:
                    sum += (uint)(data[data.Length - 2] | (data[data.Length - 1] << 8));
                    break;
                case 3:
                    sum += (uint)(data[data.Length - 3] | (data[data.Length - 2] << 8) | (data[data.Length - 1] << 16));
                    break;
                case 0:
                    break;
            }
            // Unary minus on a uint yields a long, and the cast keeps its low 32 bits: a sum of 5
            // returns 0xFFFFFFFB, and an empty array returns 0.
            return (uint)-sum;
        }

        public static bool VerifyChecksum32(byte[] data)
        {
            return CalculateChecksum32(data) == 0;
        }
    }
}

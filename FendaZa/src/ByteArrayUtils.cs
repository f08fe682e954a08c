/*
 * Reads and writes little-endian 8, 16 and 32-bit unsigned values at a caller-held offset into a
 * byte array. Each call advances the offset by the field's width, so successive calls walk a
 * buffer field by field. An offset past the end throws IndexOutOfRangeException.
 */
namespace FendaZa
{
    class ByteArrayUtils
    {
        public static ushort ReadUInt16FromByteArray(byte[] data, ref int offset)
        {
            return (ushort) ((data[offset++]) | (data[offset++] << 8));
        }

        public static uint ReadUInt32FromByteArray(byte[] data, ref int offset)
        {
            // C# evaluates operands left to right, so the first byte read is the lowest. For
            // example, bytes 01 02 03 04 at offset 0 give 0x04030201 and leave offset at 4.
            return (uint)((data[offset++]) | (data[offset++] << 8) | (data[offset++] << 16)) | ((uint)(data[offset++]) << 24);
        }

        public static byte ReadByteFromByteArray(byte[] data, ref int offset)
        {
            return data[offset++];
        }

        public static void WriteUInt16ToByteArray(ushort value, ref byte[] data, ref int offset)
        {
            data[offset++] = (byte)value;
            data[offset++] = (byte)(value >> 8);
        }

        public static void WriteUInt32ToByteArray(uint value, ref byte[] data, ref int offset)
        {
            data[offset++] = (byte)value;
            data[offset++] = (byte)(value >> 8);
            data[offset++] = (byte)(value >> 16);
            data[offset++] = (byte)(value >> 24);
        }

        public static void WriteByteToByteArray(byte value, ref byte[] data, ref int offset)
        {
            data[offset++] = value;
        }
    }
}

/*
 * Encodes and decodes a two-byte animation command, with the animation state in the first byte and
 * the file index in the second, read or written in that order through a shared running offset.
 */
using System;

namespace FendaZa
{
    class AnimationCommand
    {
        public BLEDevice.AnimationState Command { get; set; }
        public Byte FileIndex { get; set; }

        public AnimationCommand(byte[] data)
        {
            int index = 0;
            // Only the first two bytes are read, so a longer array is accepted and its extra bytes
            // are ignored.
            if (data.Length < 2)
            {
                throw new ArgumentException("Data too short for AnimationCommand processing");
            }
            // The cast accepts any byte value, including values that match no named AnimationState
            // member.
            Command = (BLEDevice.AnimationState)ByteArrayUtils.ReadByteFromByteArray(data, ref index);
            FileIndex = ByteArrayUtils.ReadByteFromByteArray(data, ref index);
            Plugin.BLE.Abstractions.Trace.Message("Processed animation command: Command: " + Command + " FileIndex: " + FileIndex);
        }

        public AnimationCommand(BLEDevice.AnimationState command, byte fileIndex)
        {
            Command = command;
            FileIndex = fileIndex;
        }


        public byte[] ToBytes()
        {
            // The output uses the same layout the byte-array constructor reads, so the two
            // round-trip.
            byte[] data = new byte[2];
            int offset = 0;
            ByteArrayUtils.WriteByteToByteArray((byte)Command, ref data, ref offset);
            ByteArrayUtils.WriteByteToByteArray(FileIndex, ref data, ref offset);

            return data;
        }
    }
}

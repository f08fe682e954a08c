/*
 * Checks the rules of the device's file table and playlist table, each 768 bytes long with room
 * for 63 entries, on a flash of 4059136 bytes. File placement is tested first: 4096-byte steps,
 * the first gap that fits, order by address, and refusal at the flash end or when the table is
 * full. Then both tables are written to bytes with a 32-bit checksum and parsed back field by
 * field, and bad lengths are rejected. The last test makes sure that CopyFrom and Equals cover
 * every field an entry is written with.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FendaZa;
using Xunit;

namespace FendaZa.Tests
{
    public class FileSystemRulesTests
    {
        /// <summary>
        /// The table size in bytes, the entry capacity and the flash size that every table here is
        /// built with.
        /// </summary>
        const int TableBytes = 768, TableEntries = 63, Flash = 4059136;

        /// <summary>
        /// CreateNewFileTableEntry only picks an address and does not take up space;
        /// AddFileTableEntry is what adds the entry to the table.
        /// </summary>
        static FileTableEntry Place(FileTable table, ushort id, uint size, ushort encoding = 1)
        {
            var e = table.CreateNewFileTableEntry(id, size, encoding);
            table.AddFileTableEntry(e);
            return e;
        }

        [Fact]
        public void FilesStartOn4096ByteStepsAndFillTheFirstGapThatFits()
        {
            var table = new FileTable(TableBytes, TableEntries, Flash);
            Assert.Equal(0u, Place(table, 1, 100).Address);
            var second = Place(table, 2, 5000);
            // The 100-byte file takes up the whole first 4096-byte step, so the next file starts
            // at 0x1000.
            Assert.Equal(0x1000u, second.Address);
            // 0x1000 + 5000 rounds up to 0x3000; a file ending on a boundary adds no extra step.
            Assert.Equal(0x3000u, Place(table, 3, 0x1000).Address);
            // File 4 is created but never added, so 0x4000 stays free for the later requests.
            Assert.Equal(0x4000u, table.CreateNewFileTableEntry(4, 1, 0).Address);

            // Removing the second file leaves a gap 0x1000..0x3000 of 8192 bytes.
            table.RemoveFileTableEntry(second);
            // 8191 bytes fit in the 8192-byte gap.
            Assert.Equal(0x1000u, table.CreateNewFileTableEntry(5, 8191, 0).Address);
            // A file exactly as large as the gap is not placed in it; it goes after the last file,
            // at 0x4000.
            Assert.Equal(0x4000u, table.CreateNewFileTableEntry(5, 8192, 0).Address);

            // Entries are kept sorted by address.
            Place(table, 6, 10);
            // File 6 fills the gap at 0x1000, so it comes between file 1 at 0 and file 3 at
            // 0x3000.
            Assert.Equal(new ushort[] { 1, 6, 3 }, table.FileTableList.Select(e => e.FileId).ToArray());
        }

        [Fact]
        public void FileThatReachesTheFlashEndIsRefused()
        {
            var table = new FileTable(TableBytes, TableEntries, Flash);
            Place(table, 1, 0x200000);
            // The next file starts at 0x200000. A size one byte short of reaching the flash end
            // still fits, but a file that reaches the end exactly is refused.
            Assert.Equal(0x200000u, table.CreateNewFileTableEntry(2, Flash - 0x200000 - 1, 0).Address);
            Assert.ThrowsAny<Exception>(() => table.CreateNewFileTableEntry(2, Flash - 0x200000, 0));
        }

        [Fact]
        public void FullTableRefusesAnotherFile()
        {
            var table = new FileTable(TableBytes, TableEntries, Flash);
            for (ushort id = 1; id <= TableEntries; id++)
            {
                Place(table, id, 10);
            }
            // With all 63 slots taken, both creating an entry and adding a ready-made one throw,
            // and the count stays at 63.
            Assert.ThrowsAny<Exception>(() => table.CreateNewFileTableEntry(64, 10, 0));
            Assert.ThrowsAny<Exception>(() => table.AddFileTableEntry(new FileTableEntry { FileId = 64, Address = 0x100000, FileSize = 10 }));
            Assert.Equal(TableEntries, table.FileTableList.Count);
        }

        [Fact]
        public void FileTableBytesCarryAChecksumAndParseBack()
        {
            var table = new FileTable(TableBytes, TableEntries, Flash);
            for (ushort id = 1; id <= TableEntries; id++)
            {
                // Ids and sizes run from 1000 to 63000, and the encoding types cycle through 1, 2
                // and 0, so every field varies.
                Place(table, (ushort)(id * 1000), (uint)(id * 1000), (ushort)(id % 3));
            }
            var bytes = table.GetByteArray();
            // The byte form always has the table's full length, and its checksum must pass
            // VerifyChecksum32.
            Assert.Equal(TableBytes, bytes.Length);
            Assert.True(ChecksumUtils.VerifyChecksum32(bytes));

            // The parsing constructor takes the bytes first; the entries must come back in the
            // same order with the same four fields.
            var back = new FileTable(bytes, TableBytes, TableEntries, Flash).FileTableList;
            Assert.Equal(TableEntries, back.Count);
            for (int i = 0; i < TableEntries; i++)
            {
                var a = table.FileTableList[i];
                Assert.Equal((a.FileId, a.Address, a.FileSize, a.EncodingType), (back[i].FileId, back[i].Address, back[i].FileSize, back[i].EncodingType));
            }

            // The first zero id ends the list.
            table.ClearFileTable();
            Place(table, 7, 10);
            Assert.Single(new FileTable(table.GetByteArray(), TableBytes, TableEntries, Flash).FileTableList);
            // A buffer four bytes shorter than the table is rejected.
            Assert.ThrowsAny<Exception>(() => new FileTable(new byte[TableBytes - 4], TableBytes, TableEntries, Flash));
        }

        /// <summary>
        /// Entry i has file id i + 1 and a value in every field that depends on i, so all 63
        /// entries differ from each other.
        /// </summary>
        static PlaylistTableEntry Entry(int i)
        {
            return new PlaylistTableEntry((ushort)(i + 1))
            {
                Duration = (ushort)(300 + i),
                Brightness = (byte)(255 - i),
                BeatsBrightness = (byte)(i % 2),
                Speed = (byte)(i * 2),
                BeatsSpeed = (byte)(i % 3),
                ColorModifier = (byte)(i * 4),
                FadeSpeed = (byte)(i % 5),
            };
        }

        [Fact]
        public void PlaylistTableHolds63EntriesAndRoundTrips()
        {
            // PlaylistTable takes the entry count before the byte size, which is the reverse of
            // FileTable.
            var table = new PlaylistTable(TableEntries, TableBytes);
            for (int i = 0; i < TableEntries; i++)
            {
                table.AddPlaylistTableEntry(Entry(i));
            }
            // A 64th entry is refused.
            Assert.ThrowsAny<Exception>(() => table.AddPlaylistTableEntry(Entry(63)));

            var bytes = table.GetByteArray();
            Assert.Equal(TableBytes, bytes.Length);
            Assert.True(ChecksumUtils.VerifyChecksum32(bytes));

            var back = new PlaylistTable(bytes, TableEntries, TableBytes).PlaylistTableList;
            Assert.Equal(TableEntries, back.Count);
            for (int i = 0; i < TableEntries; i++)
            {
                Assert.True(Entry(i).Equals(back[i]), "entry " + i);
            }
            // A 10-byte buffer is rejected.
            Assert.ThrowsAny<Exception>(() => new PlaylistTable(new byte[10], TableEntries, TableBytes));
        }

        [Fact]
        public void PlaylistEntryEqualsAndCopyFromUseEveryWireField()
        {
            var original = Entry(5);
            var copy = new PlaylistTableEntry();
            copy.CopyFrom(original);
            Assert.True(copy.Equals(original));
            Assert.Equal((original.FileId, original.Duration, original.Brightness, original.Speed, original.ColorModifier, original.FadeSpeed),
                         (copy.FileId, copy.Duration, copy.Brightness, copy.Speed, copy.ColorModifier, copy.FadeSpeed));
            Assert.Equal((original.BeatsBrightness, original.BeatsSpeed), (copy.BeatsBrightness, copy.BeatsSpeed));

            // Each change alters exactly one field. Adding 256 to Duration leaves its low byte
            // unchanged, so Equals must compare both of its bytes.
            var changes = new List<Action<PlaylistTableEntry>>
            {
                e => e.FileId++, e => e.Duration += 256, e => e.Brightness--, e => e.BeatsBrightness++,
                e => e.Speed++, e => e.BeatsSpeed++, e => e.ColorModifier++, e => e.FadeSpeed++,
            };
            foreach (var change in changes)
            {
                var other = new PlaylistTableEntry();
                other.CopyFrom(original);
                change(other);
                // A change to any single field must make the copy unequal to the original.
                Assert.False(other.Equals(original));
            }
        }
    }
}

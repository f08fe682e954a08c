/*
 * Models the device's file system in memory and converts it to and from fixed-size byte layouts.
 * FileSystemCommand packs a 14-byte command record. FileTable and PlaylistTable parse a table
 * image into lists of 12-byte entries, let callers edit the lists, and serialize them back with a
 * trailing 32-bit checksum. FileTable also chooses flash addresses for new files, placing each one
 * on a 4096-byte boundary in the first gap that is large enough. TimeoutCharacteristic wraps a
 * GATT characteristic so that reads and writes throw TimeoutException after a time limit.
 */
using Plugin.BLE.Abstractions.Contracts;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FendaZa
{
    /// <summary>
    /// Both the byte constructor and ToBytes use one layout: 1 command byte, then address,
    /// transaction size and bytes processed at 4 bytes each, then 1 flag byte, 14 bytes in all.
    /// </summary>
    class FileSystemCommand
    {
        public BLEDevice.FileSystemState Command { get; set; }

        public uint Address { get; set; }

        public uint TransactionSize { get; set; }

        public uint BytesProcessed { get; set; }

        public bool FileGood { get; set; }

        /// <summary>
        /// Reads the fields in the same order ToBytes writes them, and any nonzero last byte counts
        /// as FileGood.
        /// </summary>
        public FileSystemCommand(byte[] data)
        {
            int offset = 0;

            Command = (BLEDevice.FileSystemState)ByteArrayUtils.ReadByteFromByteArray(data, ref offset);
            Address = ByteArrayUtils.ReadUInt32FromByteArray(data, ref offset);
            TransactionSize = ByteArrayUtils.ReadUInt32FromByteArray(data, ref offset);
            BytesProcessed = ByteArrayUtils.ReadUInt32FromByteArray(data, ref offset);
            FileGood = (ByteArrayUtils.ReadByteFromByteArray(data, ref offset) != 0);
        }

        /// <summary>
        /// Starts a command with BytesProcessed at 0 and FileGood false.
        /// </summary>
        public FileSystemCommand(BLEDevice.FileSystemState command, uint address, uint transactionsize)
        {
            Command = command;
            Address = address;
            TransactionSize = transactionsize;
            BytesProcessed = 0;
            FileGood = false;
        }

        public byte[] ToBytes()
        {
            byte[] data = new byte[14];
            int offset = 0;

            ByteArrayUtils.WriteByteToByteArray((byte)Command, ref data, ref offset);
            ByteArrayUtils.WriteUInt32ToByteArray(Address, ref data, ref offset);
            ByteArrayUtils.WriteUInt32ToByteArray(TransactionSize, ref data, ref offset);
            ByteArrayUtils.WriteUInt32ToByteArray(BytesProcessed, ref data, ref offset);
            ByteArrayUtils.WriteByteToByteArray((byte)(FileGood ? 1 : 0), ref data, ref offset);
            return data;
        }
    }

    /*
     * EventArgs for our device characteristics
     */
    public class FileSystemUpdateArgs : EventArgs
    {
        /// <summary>
        /// Flags which of the two tables changed in one update, and both may be set.
        /// </summary>
        public bool FileTableChanged { get; private set; }
        public bool PlaylistTableChanged { get; private set; }
        public FileSystemUpdateArgs(bool fileTableChanged, bool playlistTableChanged)
        {
            FileTableChanged = fileTableChanged;
            PlaylistTableChanged = playlistTableChanged;
        }
    }


    /*
     * Relevant data structures we use to interact with our device
     */
    class FileTable
    {

        private int FileTableNumBytes;
        private int FileTableNumEntries;
        private int FlashUsableSize;

        /// <summary>
        /// Sorted by Address after AddFileTableEntry or FindNextLocation runs, while a freshly
        /// parsed table keeps the image's order until then.
        /// </summary>
        public List<FileTableEntry> FileTableList { get; set; } = new List<FileTableEntry>();

        // Constructor to use when creating a new file from scratch
        public FileTable(int fileTableNumBytes, int fileTableNumEntries, int flashUsableSize)
        {
            FileTableNumBytes = fileTableNumBytes;
            FileTableNumEntries = fileTableNumEntries;
            FlashUsableSize = flashUsableSize;
        }

        /// <summary>
        /// Requires data to be exactly the table size. Entries are read in order, and reading stops
        /// at the first entry whose FileId is 0, so id 0 marks the end and cannot name a stored
        /// file.
        /// </summary>
        public FileTable(byte[] data, int fileTableNumBytes, int fileTableNumEntries, int flashUsableSize)
        {
            FileTableNumBytes = fileTableNumBytes;
            FileTableNumEntries = fileTableNumEntries;
            FlashUsableSize = flashUsableSize;

            if (data.Length != FileTableNumBytes)
            {
                throw new Exception("Incorrect dataset size passed into FileTable constructor.");
            }

            // Read info into our local data structure
            int offset = 0;
            for (int i=0; i<FileTableNumEntries; i++)
            {
                FileTableEntry newentry = new FileTableEntry(data, ref offset);
                if (newentry.FileId == 0)
                    break;
                FileTableList.Add(newentry);
            }
        }

        /// <summary>
        /// Entries go first in list order and the rest is zeroed. The checksum is then computed
        /// over the whole image, whose last 4 bytes are still zero at LW-0 sizes, and stored in
        /// those 4 bytes.
        /// </summary>
        public byte[] GetByteArray()
        {
            byte[] data = new byte[FileTableNumBytes];

            int dataindex = 0;
            foreach (FileTableEntry entry in FileTableList)
            {
                entry.WriteToByteArray(ref data, ref dataindex);
            }

            // Fill the rest with zero
            for (; dataindex<data.Length; ++dataindex)
            {
                data[dataindex] = 0;
            }

            // Calculate a checksum
            uint checksum = ChecksumUtils.CalculateChecksum32(data);

            // Write to the end of the table
            dataindex = data.Length-4;
            ByteArrayUtils.WriteUInt32ToByteArray(checksum, ref data, ref dataindex);

            return data;
        }

        /// <summary>
        /// Only replaces the local list; nothing is sent to the device here.
        /// </summary>
        public void ClearFileTable()
        {
            FileTableList = new List<FileTableEntry>();
        }

        /// <summary>
        /// Checks the entry count, gets a 4096-aligned address from FindNextLocation, and rejects a
        /// file unless it ends strictly below FlashUsableSize. The entry is returned but not
        /// stored, so AddFileTableEntry must follow or the next call may return the same address.
        /// For example, on an empty LW-0 table a 4059136-byte file is rejected, because 0 + 4059136
        /// is not below the limit.
        /// </summary>
        public FileTableEntry CreateNewFileTableEntry(ushort id, uint filesize, ushort encodingType)
        {
            if (FileTableList.Count >= FileTableNumEntries)
            {
                throw new Exception("Too many file entries.  Delete files first.");
            }

            // Figure out where this next entry can go
            uint offset = FindNextLocation(filesize);

            // does this even fit?
            if (offset + filesize >= FlashUsableSize)
            {
                throw new Exception("File does not fit in flash!.  Delete files first.");
            }

            // Add new entry to the end of the list with this offset
            return new FileTableEntry()
            {
                FileId = id,
                Address = offset,
                FileSize = filesize,
                EncodingType = encodingType
            };
        }

        /// <summary>
        /// Stores the entry as given and re-sorts by address, whose value normally comes from
        /// CreateNewFileTableEntry.
        /// </summary>
        public void AddFileTableEntry(FileTableEntry e)
        {

            // Add entry into local file table.  Don't update device yet.
            if (FileTableList.Count >= FileTableNumEntries)
            {
                throw new Exception("Too many file entries.  Delete files first.");
            }

            FileTableList.Add(e);

            SortFileTableList();
        }

        private void SortFileTableList()
        {
            // Orders entries by ascending address. The uint difference wraps and is cast to int,
            // which gives the right sign while addresses differ by less than 2^31; for example, 0
            // - 4096 wraps to 4294963200 and casts to -4096.
            FileTableList.Sort(delegate (FileTableEntry x, FileTableEntry y)
            {
                return (int)(x.Address - y.Address);
            });

        }

        /// <summary>
        /// List.Remove matches by reference because FileTableEntry does not override equality, so
        /// pass an instance taken from FileTableList.
        /// </summary>
        public void RemoveFileTableEntry(FileTableEntry entry)
        {
            FileTableList.Remove(entry);
        }

        /// <summary>
        /// Runs a first-fit search over entries sorted by address, and the size must be strictly
        /// smaller than a gap to use it. Example: with entries at 0 (size 5000) and 12288, the
        /// candidate after the first entry is 8192 and the gap is 4096. A 4000-byte file therefore
        /// goes at 8192, while a 4096-byte file moves past the second entry. An empty table returns
        /// 0.
        /// </summary>
        private uint FindNextLocation(uint numbytes)
        {

            SortFileTableList();

            uint proposedlocation = 0;

            foreach (FileTableEntry entry in FileTableList)
            {

                if (numbytes < (entry.Address - proposedlocation))
                {
                    return proposedlocation;
                }

                // The candidate becomes this entry's end, rounded up below by adding 0x1000 and
                // clearing the low 12 bits. An end already on a boundary is kept, so 5000 becomes
                // 8192 and 8192 stays 8192.
                proposedlocation = (entry.Address + entry.FileSize);

                // Jump boundaries of 4096.  Let's have everything start at a memory block size for now
                if ((proposedlocation & 0xfff) != 0)
                {
                    proposedlocation += 0x1000;
                }

                // round down to nearest 4096 to get erase functionality to work
                proposedlocation &= 0xffffF000;

            }

            return proposedlocation;
        }

    }


    /// <summary>
    /// One 12-byte record: FileId (2 bytes), Address and FileSize (4 bytes each) and EncodingType
    /// (2 bytes), in that order.
    /// </summary>
    public class FileTableEntry
    {
        public FileTableEntry()
        {
            FileId = 0;
            Address = 0;
            FileSize = 0;
            EncodingType = 0;
        }

        /// <summary>
        /// Advances offset by 12, so repeated calls walk a table image one entry at a time.
        /// </summary>
        public FileTableEntry(byte[] data, ref int offset)
        {
            FileId = ByteArrayUtils.ReadUInt16FromByteArray(data, ref offset);
            Address = ByteArrayUtils.ReadUInt32FromByteArray(data, ref offset);
            FileSize = ByteArrayUtils.ReadUInt32FromByteArray(data, ref offset);
            EncodingType = ByteArrayUtils.ReadUInt16FromByteArray(data, ref offset);
        }

        public void WriteToByteArray(ref byte[] data, ref int offset)
        {
            ByteArrayUtils.WriteUInt16ToByteArray(FileId, ref data, ref offset);
            ByteArrayUtils.WriteUInt32ToByteArray(Address, ref data, ref offset);
            ByteArrayUtils.WriteUInt32ToByteArray(FileSize, ref data, ref offset);
            ByteArrayUtils.WriteUInt16ToByteArray(EncodingType, ref data, ref offset);
        }



        public ushort FileId { get; set; }
        public uint Address { get; set; }
        public uint FileSize { get; set; }
        public ushort EncodingType { get; set; }
    }

    /// <summary>
    /// Uses the same image format as FileTable, but entries stay in insertion order, and nothing
    /// here sorts entries or allocates flash.
    /// </summary>
    class PlaylistTable
    {
        private int PlaylistTableNumEntries;
        private int PlaylistTableNumBytes;


        public List<PlaylistTableEntry> PlaylistTableList { get; set; } = new List<PlaylistTableEntry>();

        // Constructor to use when creating a new file from scratch
        public PlaylistTable(int playlistTableNumEntries, int playlistTableNumBytes)
        {
            PlaylistTableNumEntries = playlistTableNumEntries;
            PlaylistTableNumBytes = playlistTableNumBytes;
        }

        /// <summary>
        /// Rejects data of the wrong length and stops at the first entry whose FileId is 0.
        /// </summary>
        public PlaylistTable(byte[] data, int playlistTableNumEntries, int playlistTableNumBytes)
        {
            PlaylistTableNumEntries = playlistTableNumEntries;
            PlaylistTableNumBytes = playlistTableNumBytes;

            if (data.Length != PlaylistTableNumBytes)
            {
                throw new Exception("Incorrect dataset size passed into PlaylistTable constructor.");
            }

            // Read info into our local data structure
            int offset = 0;
            for (int i=0; i<PlaylistTableNumEntries; i++)
            {
                PlaylistTableEntry newentry = new PlaylistTableEntry(data, ref offset);
                if (newentry.FileId == 0)
                    break;
                PlaylistTableList.Add(newentry);
            }
        }

        /// <summary>
        /// Follows the FileTable.GetByteArray layout: entries, zero fill, then a checksum of the
        /// zero-tailed image stored in the last 4 bytes.
        /// </summary>
        public byte[] GetByteArray()
        {
            byte[] data = new byte[PlaylistTableNumBytes];

            int dataindex = 0;
            foreach (PlaylistTableEntry entry in PlaylistTableList)
            {
                entry.WriteToByteArray(ref data, ref dataindex);
            }

            // Fill the rest with zero
            for (; dataindex<data.Length; ++dataindex)
            {
                data[dataindex] = 0;
            }

            // Calculate a checksum
            uint checksum = ChecksumUtils.CalculateChecksum32(data);

            // Write to the end of the table
            dataindex = data.Length-4;
            ByteArrayUtils.WriteUInt32ToByteArray(checksum, ref data, ref dataindex);
            
            return data;
        }

        public void ClearPlaylistTable()
        {
            PlaylistTableList = new List<PlaylistTableEntry>();

        }


        /// <summary>
        /// Only the count is checked, so the same FileId may appear in several entries.
        /// </summary>
        public void AddPlaylistTableEntry(PlaylistTableEntry entry)
        {
            if (PlaylistTableList.Count >= PlaylistTableNumEntries)
            {
                throw new Exception("Too many playlist entries.  Remove items from playlist first.");
            }

            PlaylistTableList.Add(entry);
        }

        /// <summary>
        /// List.Remove compares by reference here. The Equals(PlaylistTableEntry) overload below is
        /// not used by it, since the class neither overrides Equals(object) nor implements
        /// IEquatable.
        /// </summary>
        public void RemovePlaylistTableEntry(PlaylistTableEntry entry)
        {
            PlaylistTableList.Remove(entry);
        }

    }

    /// <summary>
    /// One 12-byte record: FileId and Duration at 2 bytes each, six single-byte settings, then 2
    /// padding bytes that are written as zero and skipped on read. New entries start with Duration
    /// 15, Brightness 255, Speed 32, FadeSpeed 3 and all other fields 0.
    /// </summary>
    public class PlaylistTableEntry
    {
        public PlaylistTableEntry()
        {
        }

        public PlaylistTableEntry(ushort fileID)
        {
            FileId = fileID;
        }

        public PlaylistTableEntry(byte[] data, ref int offset)
        {
            ReadFromByteArray(data, ref offset);
        }

        public void ReadFromByteArray(byte[] data, ref int offset)
        {
            FileId = ByteArrayUtils.ReadUInt16FromByteArray(data, ref offset);
            Duration = ByteArrayUtils.ReadUInt16FromByteArray(data, ref offset);
            Brightness = ByteArrayUtils.ReadByteFromByteArray(data, ref offset);
            BeatsBrightness = ByteArrayUtils.ReadByteFromByteArray(data, ref offset);
            Speed = ByteArrayUtils.ReadByteFromByteArray(data, ref offset);
            BeatsSpeed = ByteArrayUtils.ReadByteFromByteArray(data, ref offset);
            ColorModifier = ByteArrayUtils.ReadByteFromByteArray(data, ref offset);
            FadeSpeed = ByteArrayUtils.ReadByteFromByteArray(data, ref offset);
            ByteArrayUtils.ReadByteFromByteArray(data, ref offset);
            ByteArrayUtils.ReadByteFromByteArray(data, ref offset);
        }


        public void WriteToByteArray(ref byte[] data, ref int offset)
        {
            ByteArrayUtils.WriteUInt16ToByteArray(FileId, ref data, ref offset);
            ByteArrayUtils.WriteUInt16ToByteArray(Duration, ref data, ref offset);
            ByteArrayUtils.WriteByteToByteArray(Brightness, ref data, ref offset);
            ByteArrayUtils.WriteByteToByteArray(BeatsBrightness, ref data, ref offset);
            ByteArrayUtils.WriteByteToByteArray(Speed, ref data, ref offset);
            ByteArrayUtils.WriteByteToByteArray(BeatsSpeed, ref data, ref offset);
            ByteArrayUtils.WriteByteToByteArray(ColorModifier, ref data, ref offset);
            ByteArrayUtils.WriteByteToByteArray(FadeSpeed, ref data, ref offset);
            ByteArrayUtils.WriteByteToByteArray(0, ref data, ref offset);
            ByteArrayUtils.WriteByteToByteArray(0, ref data, ref offset);
        }

        /// <summary>
        /// Copies by serializing e and reading the bytes back, so exactly the fields of the 12-byte
        /// record are copied.
        /// </summary>
        public void CopyFrom(PlaylistTableEntry e)
        {
            byte[] data = new byte[NumBytes];
            int offset = 0;
            e.WriteToByteArray(ref data, ref offset);
            offset = 0;
            this.ReadFromByteArray(data, ref offset);
        }

        /// <summary>
        /// Compares the two serialized records byte by byte. Padding is always zero, so only the
        /// named fields decide the result.
        /// </summary>
        public bool Equals(PlaylistTableEntry e)
        {
            byte[] data1 = new byte[NumBytes];
            byte[] data2 = new byte[NumBytes];

            int offset = 0;
            e.WriteToByteArray(ref data1, ref offset);
            offset = 0;
            this.WriteToByteArray(ref data2, ref offset);

            for (int i=0; i<NumBytes; i++)
            {
                if (data1[i] != data2[i])
                    return false;
            }
            return true;
        }

        public ushort FileId { get; set; }

        public ushort Duration { get; set; } = 15;
        public byte Brightness { get; set; } = 255;
        public byte BeatsBrightness { get; set; }

        public byte Speed { get; set; } = 32;
        public byte BeatsSpeed { get; set; }

        public byte ColorModifier { get; set; }

        public byte FadeSpeed { get; set; } = 3;

        /// <summary>
        /// Record size used by CopyFrom and Equals, which must match the 12 bytes WriteToByteArray
        /// writes.
        /// </summary>
        public static int NumBytes = 12;
    }

    /*
     * Allows us to throw TimeoutExceptions when characteristic transactions
     * take too long.
     */
    public class TimeoutCharacteristic
    {
        protected ICharacteristic _ourCharacteristic;

        /// <summary>
        /// Handlers attach to the wrapped characteristic and fire once StartUpdatesAsync has
        /// enabled notifications.
        /// </summary>
        public event EventHandler<Plugin.BLE.Abstractions.EventArgs.CharacteristicUpdatedEventArgs> ValueUpdated
        {
            add { _ourCharacteristic.ValueUpdated += value; }
            remove { _ourCharacteristic.ValueUpdated -= value; }
        }


        public TimeoutCharacteristic(ICharacteristic characteristic)
        {
            _ourCharacteristic = characteristic;
        }

        public async Task StartUpdatesAsync()
        {
            await _ourCharacteristic.StartUpdatesAsync();

        }


        /// <summary>
        /// Races the write against a delay of timeout milliseconds. On timeout the write itself is
        /// not cancelled and may still finish later. If the write faulted in time, reading Result
        /// rethrows its error wrapped in an AggregateException.
        /// </summary>
        public async Task<bool> WriteAsyncThrows(byte[] data, int timeout = 2500)
        {
            Task<bool> writeTask = _ourCharacteristic.WriteAsync(data);
            if (await Task.WhenAny(writeTask, Task.Delay(timeout)) == writeTask)
            {
                return writeTask.Result;
            }
            else
                throw new TimeoutException("Write timed out.");
        }

        /// <summary>
        /// Uses the same race as WriteAsyncThrows, so a read that finishes after the timeout has
        /// its bytes discarded.
        /// </summary>
        public async Task<byte[]> ReadAsyncThrows(int timeout = 2500)
        {
            Task<byte[]> readTask = _ourCharacteristic.ReadAsync();
            if (await Task.WhenAny(readTask, Task.Delay(timeout)) == readTask)
            {
                return readTask.Result;
            }
            else
                throw new TimeoutException("Read operation timed out.");
        }
    }

}

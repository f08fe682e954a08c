/*
 * Keeps the date of the last successful cloud sync as a single SQLite row under key 0, in DBDate
 * form; SimpleDBManager reads it before syncing and writes it afterwards.
 */
using System;
using SQLite;

namespace FendaZa
{
    public class SynchronizationInfo
    {
        [PrimaryKey]
        public int SynchronizationKey { get; set; }
        /// <summary>
        /// A date as produced by DBDate.FromDateTime, compared against the cloud records' date
        /// fields.
        /// </summary>
        public int SynchronizationLastDate { get; set; }

        public static void DumpTable()
        {
            Plugin.BLE.Abstractions.Trace.Message("+------------------------------------------------------------------");
            Plugin.BLE.Abstractions.Trace.Message("+--------------- Dumping Synchronization Device -------------------");
            Plugin.BLE.Abstractions.Trace.Message("+------------------------------------------------------------------");
            foreach (SynchronizationInfo si in App.GarroViaDataBase.Table<SynchronizationInfo>())
            {
                Plugin.BLE.Abstractions.Trace.Message("| " + si.ToString());
            }
            Plugin.BLE.Abstractions.Trace.Message("+------------------------------------------------------------------");

        }


        public static void SetLastSynchronizationDateTime(DateTime time)
        {
            SynchronizationInfo si = new SynchronizationInfo
            {
                SynchronizationKey = 0,
                SynchronizationLastDate = DBDate.FromDateTime(time),
            };

            // The key is always 0, so InsertOrReplace overwrites the one row instead of adding
            // another.
            App.GarroViaDataBase.InsertOrReplace(si);
        }

        public static int GetLastSynchronizationDBDate()
        {
            TableQuery<SynchronizationInfo> query = App.GarroViaDataBase.Table<SynchronizationInfo>();
            // An empty table yields 0, which makes the next sync fetch every record; otherwise the
            // first row is taken, and with a single key it is the only one.
            if (query.Count() > 0)
            {
                return query.First().SynchronizationLastDate;
            }

            return 0;
        }


        public override string ToString()
        {
            return string.Format("[SynchronizationInfo: Key={0}, LastDate={1}]", SynchronizationKey, SynchronizationLastDate);
        }

    }


}

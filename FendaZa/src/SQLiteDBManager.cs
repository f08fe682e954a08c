/*
 * Creates the local tables for device, design, firmware, user property and synchronization records
 * on App's database, then writes each table's rows to the trace log.
 */
using Xamarin.Forms;

using SQLite;

using Newtonsoft.Json;

using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.Extensions;


namespace FendaZa
{
    public class SQLiteDBManager
    {

        public static void InitializeTables(SQLiteConnection con)
        {
            App.GarroViaDataBase.CreateTable<DeviceInfo>();
            App.GarroViaDataBase.CreateTable<DesignInfo>();
            App.GarroViaDataBase.CreateTable<FirmwareInfo>();
            App.GarroViaDataBase.CreateTable<UserProperties>();
            App.GarroViaDataBase.CreateTable<SynchronizationInfo>();

            DeviceInfo.DumpTable();
            DesignInfo.DumpTable();
            FirmwareInfo.DumpTable();
            UserProperties.DumpTable();
            SynchronizationInfo.DumpTable();

        }


    }
}

/*
 * Pulls device, design and firmware records from per-language Amazon SimpleDB domains into the
 * local SQLite database. Synchronize reads the last stored sync date and fetches the server time
 * through Lambda. It then runs six selects at once: for each record type, one upserts rows not
 * marked deleted and one deletes rows marked deleted. Each select is followed through all its
 * pages before its rows are applied. Only when all six succeed is the server time saved as the new
 * sync date; SetCredentials must run first so Instance exists.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Text;

using Xamarin.Forms;

using Amazon.CognitoIdentity;
using Amazon.SimpleDB;
using Amazon.SimpleDB.Model;
using Amazon.Runtime;
using Newtonsoft.Json;

using Plugin.Permissions;
using Plugin.Permissions.Abstractions;



namespace FendaZa
{
    public class SimpleDBManager
    {
        public static SimpleDBManager Instance { get; private set; }
        public AmazonSimpleDBClient Client { get; private set; }

        private SimpleDBManager(CognitoAWSCredentials credentials)
        {
            AmazonSimpleDBConfig config = new AmazonSimpleDBConfig
            {
                RegionEndpoint = Amazon.RegionEndpoint.USEast1
            };
            Client = new AmazonSimpleDBClient(credentials, config);
        }

        public static void SetCredentials(CognitoAWSCredentials credentials)
        {
            Instance = new SimpleDBManager(credentials);
        }

        private static String EscapeDomainPart(String value)
        {
            // Doubles backticks so the value cannot close the backtick-quoted domain name: "en`x"
            // becomes "en``x"; null gives the domain "DeviceInfo_" with nothing after the
            // underscore.
            return (value ?? String.Empty).Replace("`", "``");
        }

        /// <summary>
        /// A select answers one page at a time and hands on a NextToken while more rows match, so
        /// the pages are followed and their items gathered into the last response.
        /// </summary>
        private async Task<SelectResponse> SelectAllPagesAsync(SelectRequest request)
        {
            var response = await Client.SelectAsync(request);
            while (response.NextToken != null)
            {
                // The same request object is reused for every page and keeps the last token
                // afterwards.
                request.NextToken = response.NextToken;
                var next = await Client.SelectAsync(request);
                // Earlier pages are inserted in front, keeping rows in query order: pages of 2
                // then 3 items end as one list of 5 with the first page's 2 items first.
                next.Items.InsertRange(0, response.Items);
                response = next;
            }
            return response;
        }

        private async Task SynchronizeDeviceTableAdditions(String lang, int lastSynch)
        {


            StringBuilder selectExpression = new StringBuilder();

            // Selects live rows changed at or after the last sync; the >= brings rows at the
            // boundary back again, which InsertOrReplace absorbs.
            selectExpression.AppendFormat("SELECT * FROM `DeviceInfo_{0}` WHERE DEVICE_Deleted = '0' and DEVICE_DateUpdated >= '{1}'", EscapeDomainPart(lang), lastSynch);

            Plugin.BLE.Abstractions.Trace.Message("Synch: Running select - " + selectExpression.ToString());

            var request = new Amazon.SimpleDB.Model.SelectRequest(selectExpression.ToString());

            var response = await SelectAllPagesAsync(request);

            foreach (var item in response.Items)
            {
                // The record is rebuilt from its attribute list and upserted by primary key, so a
                // changed row overwrites its earlier local copy.
                DeviceInfo newDeviceInfo = await DeviceInfo.CreateDeviceAsync(item.Attributes, true);
                Plugin.BLE.Abstractions.Trace.Message("Synch: " + newDeviceInfo.ToString());
                App.GarroViaDataBase.InsertOrReplace(newDeviceInfo);
            }

            Plugin.BLE.Abstractions.Trace.Message("Synch: Success");

        }

        private async Task SynchronizeDeviceTableDeletions(String lang, int lastSynch)
        {


            StringBuilder selectExpression = new StringBuilder();

            selectExpression.AppendFormat("SELECT * FROM `DeviceInfo_{0}` WHERE DEVICE_Deleted = '1' and DEVICE_DateUpdated >= '{1}'", EscapeDomainPart(lang), lastSynch);

            Plugin.BLE.Abstractions.Trace.Message("Delete: Running select - " + selectExpression.ToString());

            var request = new Amazon.SimpleDB.Model.SelectRequest(selectExpression.ToString());

            var response = await SelectAllPagesAsync(request);

            foreach (var item in response.Items)
            {
                DeviceInfo newDeviceInfo = await DeviceInfo.CreateDeviceAsync(item.Attributes, false);
                Plugin.BLE.Abstractions.Trace.Message("Delete: " + newDeviceInfo.ToString());
                // Delete removes the local row whose primary key matches the rebuilt object; the
                // other fields play no part.
                App.GarroViaDataBase.Delete(newDeviceInfo);
            }

            Plugin.BLE.Abstractions.Trace.Message("Delete: Success");

        }

        private async Task SynchronizeFirmwareTableAdditions(String lang, int lastSynch)
        {

            StringBuilder selectExpression = new StringBuilder();

            // Firmware is filtered on its release date, not on an update date.
            selectExpression.AppendFormat("SELECT * FROM `FirmwareInfo_{0}` WHERE FIRMWARE_Deleted = '0' and FIRMWARE_DateReleased >= '{1}'", EscapeDomainPart(lang), lastSynch);

            Plugin.BLE.Abstractions.Trace.Message("Synch: Running select - " + selectExpression.ToString());

            var request = new Amazon.SimpleDB.Model.SelectRequest(selectExpression.ToString());

            var response = await SelectAllPagesAsync(request);

            foreach (var item in response.Items)
            {
                FirmwareInfo newFirmwareInfo = await FirmwareInfo.CreateFirmwareAsync(item.Attributes, true);
                Plugin.BLE.Abstractions.Trace.Message("Synch: " + newFirmwareInfo.ToString());
                App.GarroViaDataBase.InsertOrReplace(newFirmwareInfo);
            }

            Plugin.BLE.Abstractions.Trace.Message("Synch: Success");
        }


        private async Task SynchronizeFirmwareTableDeletions(String lang, int lastSynch)
        {

            StringBuilder selectExpression = new StringBuilder();

            // Firmware carries no update date and a deletion keeps its release date, so every
            // deleted firmware is selected.
            selectExpression.AppendFormat("SELECT * FROM `FirmwareInfo_{0}` WHERE FIRMWARE_Deleted = '1'", EscapeDomainPart(lang));

            Plugin.BLE.Abstractions.Trace.Message("Delete: Running select - " + selectExpression.ToString());

            var request = new Amazon.SimpleDB.Model.SelectRequest(selectExpression.ToString());

            var response = await SelectAllPagesAsync(request);

            foreach (var item in response.Items)
            {
                FirmwareInfo newFirmwareInfo = await FirmwareInfo.CreateFirmwareAsync(item.Attributes, false);
                Plugin.BLE.Abstractions.Trace.Message("Delete: " + newFirmwareInfo.ToString());
                App.GarroViaDataBase.Delete(newFirmwareInfo);
            }

            Plugin.BLE.Abstractions.Trace.Message("Delete: Success");
        }


        private async Task SynchronizeDesignTableAdditions(String lang, int lastSynch)
        {

            StringBuilder selectExpression = new StringBuilder();

            // Returns at most 1000 rows a page; SelectAllPagesAsync follows the rest.
            selectExpression.AppendFormat("SELECT * FROM `DesignInfo_{0}` WHERE DESIGN_Deleted = '0' and DESIGN_DateUpdated >= '{1}' LIMIT 1000", EscapeDomainPart(lang), lastSynch);

            Plugin.BLE.Abstractions.Trace.Message("Synch: Running select - " + selectExpression.ToString());

            var request = new Amazon.SimpleDB.Model.SelectRequest(selectExpression.ToString());

            var response = await SelectAllPagesAsync(request);

            // Design rows are converted with up to ten in flight; each later item waits here for a
            // free permit.
            SemaphoreSlim concurrencySemaphore = new SemaphoreSlim(10);
            List<Task> taskList = new List<Task>();

            foreach (var item in response.Items)
            {
                await concurrencySemaphore.WaitAsync();

                // The task runs synchronously up to its first await, and its finally hands the
                // permit back whether or not the conversion throws, so a failure cannot stall the
                // loop.
                taskList.Add(InsertOrReplaceDesignInfo(item.Attributes, concurrencySemaphore));
            }

            // A failed conversion surfaces here once all started tasks finish, and it fails this
            // sync step.
            await Task.WhenAll(taskList);
            Plugin.BLE.Abstractions.Trace.Message("Synch: Success");
        }

        /// <summary>
        /// Converts one design item and stores it; the caller must already hold a permit, which
        /// this method always releases.
        /// </summary>
        private async Task InsertOrReplaceDesignInfo(List<Amazon.SimpleDB.Model.Attribute> attributes, SemaphoreSlim concurrencySemaphore)
        {
            try
            {
                DesignInfo newDesignInfo = await DesignInfo.CreateDesignAsync(attributes, true);
                Plugin.BLE.Abstractions.Trace.Message("Synch: " + newDesignInfo.ToString());
                App.GarroViaDataBase.InsertOrReplace(newDesignInfo);
            }
            finally
            {
                concurrencySemaphore.Release();
            }
        }


        private async Task SynchronizeDesignTableDeletions(String lang, int lastSynch)
        {
            StringBuilder selectExpression = new StringBuilder();

            // Pages of up to 1000 rows, filtered on update date like the additions.
            selectExpression.AppendFormat("SELECT * FROM `DesignInfo_{0}` WHERE DESIGN_Deleted = '1' and DESIGN_DateUpdated >= '{1}' LIMIT 1000", EscapeDomainPart(lang), lastSynch);

            Plugin.BLE.Abstractions.Trace.Message("Delete: Running select - " + selectExpression.ToString());

            var request = new Amazon.SimpleDB.Model.SelectRequest(selectExpression.ToString());

            var response = await SelectAllPagesAsync(request);

            foreach (var item in response.Items)
            {
                DesignInfo newDesignInfo = await DesignInfo.CreateDesignAsync(item.Attributes, false);
                Plugin.BLE.Abstractions.Trace.Message("Delete: " + newDesignInfo.ToString());
                App.GarroViaDataBase.Delete(newDesignInfo);
            }

            Plugin.BLE.Abstractions.Trace.Message("Delete: Success");

        }

        public async Task<bool> Synchronize()
        {
            Plugin.BLE.Abstractions.Trace.Message("SimpleDBManager: Getting last synchronization time");
            // The value is 0 when no sync has been recorded, so the first run selects every row
            // whose date is at or after '0'.
            int lastSynch = SynchronizationInfo.GetLastSynchronizationDBDate();
            String language = AppProps.DatabaseLanguage;

            // Server time is taken before any select and outside the try, so a failure here
            // reaches the caller as an exception instead of a false return. Storing this earlier
            // time means rows changed while the selects run still fall at or after the saved date
            // on the next run.
            DateTime synchDateTime = await LambdaManager.Instance.LambdaCurrentTime();
            Plugin.BLE.Abstractions.Trace.Message("SimpleDBManager: Current server time: {0}", DBDate.FromDateTime(synchDateTime));

            try
            {
                Plugin.BLE.Abstractions.Trace.Message("SimpleDBManager: Starting synchronization");

                // All six steps run concurrently, and WhenAll waits for every one, so steps that
                // succeed keep their local changes even when another step fails.
                await Task.WhenAll(new List<Task>
                {
                    SynchronizeDeviceTableAdditions(language, lastSynch),
                    SynchronizeDeviceTableDeletions(language, lastSynch),

                    SynchronizeDesignTableAdditions(language, lastSynch),
                    SynchronizeDesignTableDeletions(language, lastSynch),

                    SynchronizeFirmwareTableAdditions(language, lastSynch),
                    SynchronizeFirmwareTableDeletions(language, lastSynch),
                });

            }
            catch (Exception e)
            {
                Plugin.BLE.Abstractions.Trace.Message("Synch: Error - " + e.Message);
                Plugin.BLE.Abstractions.Trace.Message(e.StackTrace);
                // The saved sync date stays unchanged, so the next run starts again from the same
                // lastSynch and repeats this window.
                return false;
            }


            SynchronizationInfo.SetLastSynchronizationDateTime(synchDateTime);

            return true;


        }


    }
}

/*
 * Wraps Amazon S3 access behind a process-wide instance created from Cognito credentials.
 * SetCredentials must run first: the static DownloadAsync overloads reach the client through
 * Instance, and UploadAsync is called on that instance. Downloads check the object's size and then
 * read the whole object into memory. Uploads go through a TransferUtility built on the same
 * client. Test opens its own client and reads each key in _fileNames, with at most ten requests in
 * flight.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Xamarin.Forms;

using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using Amazon.Runtime;
using Amazon.Lambda;
using Amazon.Lambda.Model;
using Amazon.CognitoIdentity;

using Plugin.BLE.Abstractions;

namespace FendaZa
{
    public class S3Manager
    {
        public static S3Manager Instance { get; private set; }
        public AmazonS3Client Client { get; private set; }
        public TransferUtility ClientTransferUtility { get; private set; }

        /// <summary>
        /// Upper bound in bytes, checked against the reported content length before any data is
        /// read.
        /// </summary>
        public static readonly int MAX_DOWNLOAD_SIZE = 1000000;

        private S3Manager(CognitoAWSCredentials credentials)
        {
            AmazonS3Config config = new AmazonS3Config
            {
                RegionEndpoint = Amazon.RegionEndpoint.USEast1
            };
            // Every request from this instance goes to the us-east-1 region.
            Client = new AmazonS3Client(credentials, config);
            ClientTransferUtility = new TransferUtility(Client);
        }

        public static void SetCredentials(CognitoAWSCredentials credentials)
        {
            // Each call replaces the previous instance, so later DownloadAsync calls use the new
            // credentials.
            Instance = new S3Manager(credentials);
        }

        public static async Task<byte[]> DownloadAsync(String url)
        {
            // Expects exactly "bucket/key": "designs/a.bin" gives bucket "designs" and key
            // "a.bin", while "designs/x/a.bin" splits into three parts and is rejected.
            String[] parts = url.Split('/');
            if (parts.Length != 2)
            {
                throw new Exception("Invalid S3 Bucket");
            }

            return await DownloadAsync(parts[0], parts[1]);
        }

        public static async Task<byte[]> DownloadAsync(String bucket, String key)
        {
            Plugin.BLE.Abstractions.Trace.Message("S3: Downloading {0} / {1}", bucket, key);
            try
            {
                GetObjectRequest getObjectRequest = new GetObjectRequest
                {
                    BucketName = bucket,
                    Key = key
                };
                using (GetObjectResponse getObjectResponse = await S3Manager.Instance.Client.GetObjectAsync(getObjectRequest))
                using (BinaryReader binaryReader = new BinaryReader(getObjectResponse.ResponseStream))
                {
                    // The size test runs before ReadBytes, so an oversized object is refused
                    // without buffering it; the thrown exception passes through the catch below
                    // and reaches the caller after logging.
                    int objSize = (int)getObjectResponse.ContentLength;
                    if (objSize > MAX_DOWNLOAD_SIZE)
                    {
                        throw new Exception("S3: Object is too large");
                    }
                    // ReadBytes returns a shorter array if the stream ends before objSize bytes
                    // arrive.
                    byte[] fileData = binaryReader.ReadBytes(objSize);
                    binaryReader.Close();
                    return fileData;
                }
            }
            catch (System.Exception)
            {
                Plugin.BLE.Abstractions.Trace.Message("S3: error downloading key: " + key);
                // A bare throw keeps the original exception and stack for the caller; only the key
                // is logged here.
                throw;
            }
        }

        private static string[] _fileNames = new string[0];



        /// <summary>
        /// Failures are logged and rethrown to the caller.
        /// </summary>
        public async Task UploadAsync(String filepath, String bucket)
        {

            try
            {
                Plugin.BLE.Abstractions.Trace.Message("S3: Uploading file " + filepath + " to bucket " + bucket);
                // TransferUtility takes the object key from the file's name.
                await ClientTransferUtility.UploadAsync(filepath, bucket);

            }
            catch (AmazonS3Exception ex)
            {
                Plugin.BLE.Abstractions.Trace.Message("S3: Error encountered on server. Message:'{0}' when writing an object", ex.Message);
                throw;
            }
            catch (System.Exception ex)
            {
                Plugin.BLE.Abstractions.Trace.Message("S3: Unknown encountered on server. Message:'{0}' when writing an object", ex.Message);
                throw;
            }
        }



        /// <summary>
        /// Uses its own client built from the given credentials rather than Instance, and discards
        /// the bytes of each object it reads.
        /// </summary>
        public static async Task Test(CognitoAWSCredentials credentials)
        {
            // Ten permits: the loop waits for a free slot before starting each download, and each
            // task releases its slot in finally, so a failed download frees it too.
            SemaphoreSlim concurrencySemaphore = new SemaphoreSlim(10);

            List<Task> taskList = new List<Task>();
            AmazonS3Config config = new AmazonS3Config
            {
                RegionEndpoint = Amazon.RegionEndpoint.USEast1
            };
            using AmazonS3Client client = new AmazonS3Client(credentials, config);
            // The using declaration disposes the client when the method returns, which is after
            // WhenAll, so no download outlives it.
            foreach (var key in _fileNames)
            {
                await concurrencySemaphore.WaitAsync();

                Task t = Task.Run(async () =>
                {
                    try
                    {
                        Plugin.BLE.Abstractions.Trace.Message("S3: Downloading key '" + key + "'");
                        GetObjectRequest getObjectRequest = new GetObjectRequest
                        {
                            BucketName = "GarroViaDesigns",
                            Key = key
                        };
                        using (GetObjectResponse getObjectResponse = await client.GetObjectAsync(getObjectRequest))
                        using (BinaryReader binaryReader = new BinaryReader(getObjectResponse.ResponseStream))
                        {
                            int objSize = (int)getObjectResponse.ContentLength;
                            byte[] fileData = binaryReader.ReadBytes(objSize);
                            binaryReader.Close();
                        }
                    }
                    catch (System.Exception ex)
                    {
                        Plugin.BLE.Abstractions.Trace.Message("S3: error downloading key: " + key);
                        Plugin.BLE.Abstractions.Trace.Message(ex.Message);
                        Plugin.BLE.Abstractions.Trace.Message(ex.StackTrace);
                        throw;
                    }
                    finally
                    {
                        concurrencySemaphore.Release();
                    }
                });

                taskList.Add(t);
            }

            // A failed download is logged inside its task and rethrown here by WhenAll after every
            // task has finished.
            await Task.WhenAll(taskList);
            Plugin.BLE.Abstractions.Trace.Message("Synch: Success");

        }


    }
}

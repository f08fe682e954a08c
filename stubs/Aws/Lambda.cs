// Stand-in for AWSSDK.Lambda: a client that runs the app's four cloud functions itself, keeping their data per identity.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Amazon.CognitoIdentity;
using Amazon.Lambda.Model;
using Amazon.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Amazon.Lambda
{
    public class AmazonLambdaConfig
    {
        public RegionEndpoint RegionEndpoint { get; set; }
    }

    public class InvocationType : ConstantClass
    {
        public static readonly InvocationType RequestResponse = new InvocationType("RequestResponse");

        public InvocationType(string value) : base(value)
        {
        }
    }

    public class AmazonLambdaException : AmazonServiceException
    {
        public AmazonLambdaException(string message, string errorCode, HttpStatusCode status)
            : base(message, ErrorType.Sender, errorCode, Guid.NewGuid().ToString(), status)
        {
        }
    }

    public class AmazonLambdaClient
    {
        static readonly object StoreLock = new object();

        readonly CognitoAWSCredentials _credentials;

        /// <summary>
        /// The config is ignored and any credentials other than CognitoAWSCredentials are refused
        /// with AccessDeniedException, unlike the AWS SDK, which signs with any AWSCredentials and
        /// picks the endpoint from the config's region.
        /// </summary>
        public AmazonLambdaClient(AWSCredentials credentials, AmazonLambdaConfig config)
        {
            _credentials = credentials as CognitoAWSCredentials;
        }

        /// <summary>Runs the function named at the end of the ARN; an unknown function is the service's error.</summary>
        public async Task<InvokeResponse> InvokeAsync(InvokeRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (_credentials == null)
                throw new AmazonLambdaException("The request has no credentials.", "AccessDeniedException", HttpStatusCode.Forbidden);
            var identity = _credentials.RequireIdentity();
            var name = request.FunctionName.Substring(request.FunctionName.LastIndexOf(':') + 1);
            if (name != "LambdaCurrentTime" && name != "LambdaGetUser" && name != "LambdaGetProperties" && name != "LambdaSetProperties")
                throw new AmazonLambdaException("Function not found: " + request.FunctionName, "ResourceNotFoundException", HttpStatusCode.NotFound);

            var result = await Task.Run(() => Run(name, identity, request.Payload), cancellationToken);
            return new InvokeResponse { Payload = new MemoryStream(Encoding.UTF8.GetBytes(result)) };
        }

        static string Run(string function, string identity, string payload)
        {
            if (function == "LambdaCurrentTime")
                return DateTime.UtcNow.Ticks.ToString();

            lock (StoreLock)
            {
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "cloud-lambda.json");
                var store = File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
                var users = (JObject)(store["users"] ?? (store["users"] = new JObject()));
                var properties = (JObject)(store["properties"] ?? (store["properties"] = new JObject()));
                string result;

                switch (function)
                {
                    case "LambdaGetUser":
                        // [name, first name, last name, email, email verified, gender, location]
                        var fields = JsonConvert.DeserializeObject<string[]>(payload ?? "");
                        // A bad payload throws InvalidDataException out of InvokeAsync, unlike the
                        // AWS SDK, where an error inside a function comes back as a response with
                        // FunctionError set and the error in its payload.
                        if (fields == null || fields.Length != 7)
                            throw new InvalidDataException("LambdaGetUser expects [name, first, last, email, verified, gender, location]");
                        var user = (JObject)users[identity] ?? new JObject { { "id", Guid.NewGuid().ToString() }, { "SignInId", identity } };
                        user["First"] = fields[1];
                        user["Last"] = fields[2];
                        user["Email"] = fields[3];
                        users[identity] = user;
                        result = user.ToString(Formatting.None);
                        break;
                    case "LambdaGetProperties":
                        return (properties[identity] ?? new JObject()).ToString(Formatting.None);
                    default:
                        var changes = JsonConvert.DeserializeObject<Dictionary<string, string>>(payload ?? "");
                        if (changes == null)
                            throw new InvalidDataException("LambdaSetProperties expects an object of string properties");
                        var mine = (JObject)properties[identity] ?? new JObject();
                        foreach (var change in changes)
                        {
                            if (change.Value == null)
                                mine.Remove(change.Key);
                            else
                                mine[change.Key] = change.Value;
                        }
                        properties[identity] = mine;
                        result = mine.ToString(Formatting.None);
                        break;
                }

                File.WriteAllText(path, store.ToString());
                return result;
            }
        }
    }
}

namespace Amazon.Lambda.Model
{
    public class InvokeRequest
    {
        public string FunctionName { get; set; }
        public InvocationType InvocationType { get; set; }
        public string Payload { get; set; }
    }

    public class InvokeResponse
    {
        public MemoryStream Payload { get; set; }
    }
}

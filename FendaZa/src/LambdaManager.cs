/*
 * Invokes AWS Lambda functions synchronously and turns their replies into app values, through one
 * shared instance built from Cognito credentials. SetCredentials must run before any call, because
 * Instance stays null until then, and each later call replaces the instance and its client. Every
 * public method goes through LambdaCall, which sends a payload, reads the reply as text, and logs
 * any exception before returning null. The time and properties reads turn that null into an
 * InvalidOperationException, LambdaGetUser returns it, and LambdaSetProperties ignores it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Amazon.CognitoIdentity;
using Amazon.Lambda;
using Amazon.Lambda.Model;
using Newtonsoft.Json;
using Plugin.BLE.Abstractions;

namespace FendaZa
{
	public class LambdaManager
	{
		readonly static string AWS_LAMBDA_CURRENT_TIME = "arn:aws:lambda:us-east-1:000000000000:function:LambdaCurrentTime";
		readonly static string AWS_LAMBDA_GET_USER = "arn:aws:lambda:us-east-1:000000000000:function:LambdaGetUser";
		readonly static string AWS_LAMBDA_GET_PROPERTIES = "arn:aws:lambda:us-east-1:000000000000:function:LambdaGetProperties";
		readonly static string AWS_LAMBDA_SET_PROPERTIES = "arn:aws:lambda:us-east-1:000000000000:function:LambdaSetProperties";

		public static LambdaManager Instance { get; private set; }
		public AmazonLambdaClient Client { get; private set; }

		LambdaManager(CognitoAWSCredentials credentials)
		{
			// The client region is fixed to US East 1, the same region named in each function ARN
			// above.
			var cfg = new AmazonLambdaConfig() { RegionEndpoint = Amazon.RegionEndpoint.USEast1 };
			this.Client = new AmazonLambdaClient(credentials, cfg);
		}

		public static void SetCredentials(CognitoAWSCredentials credentials)
		{
			Instance = new LambdaManager(credentials);
		}

		async System.Threading.Tasks.Task<string> LambdaCall(string function, string payload)
		{
			var req = new InvokeRequest {
				FunctionName = function,
				InvocationType = InvocationType.RequestResponse,
				Payload = payload
			};

			string result = null;
			try {
				var res = await this.Client.InvokeAsync(req);
				// The reply stream is read whole as one string.
				result = new StreamReader(res.Payload).ReadToEnd();
			} catch (Exception ex) {
				Trace.Message("Error while calling: " + function);
				Trace.Message(ex.Message);
				Trace.Message(ex.StackTrace);
			}
			return result;
		}

		public async System.Threading.Tasks.Task<DateTime> LambdaCurrentTime()
		{
			var str = await LambdaCall(AWS_LAMBDA_CURRENT_TIME, null) ?? throw new InvalidOperationException("Lambda call failed: " + AWS_LAMBDA_CURRENT_TIME);
			// The reply is taken as a tick count, so "10000000" gives one second past
			// DateTime.MinValue, marked as UTC.
			return new DateTime(long.Parse(str), DateTimeKind.Utc);
		}

		public async System.Threading.Tasks.Task<Dictionary<string, string>> LambdaProperties()
		{
			// The reply must be a JSON object whose values are all strings.
			return JsonConvert.DeserializeObject<Dictionary<string, string>>(await LambdaCall(AWS_LAMBDA_GET_PROPERTIES, null) ?? throw new InvalidOperationException("Lambda call failed: " + AWS_LAMBDA_GET_PROPERTIES));
		}

		public async System.Threading.Tasks.Task<string> LambdaGetUser(string name, string firstName, string lastName, string email, string emailVerified, string gender, string location)
		{
			// The fields go as a positional JSON array of seven strings, so their order is part of
			// the contract, and null arguments become JSON nulls.
			return await LambdaCall(AWS_LAMBDA_GET_USER, 
				JsonConvert.SerializeObject(new string[] {
					name, firstName, lastName, email, emailVerified, gender, location
				}));
		}

		public async System.Threading.Tasks.Task LambdaSetProperties(IDictionary<string, string> properties)
		{
			// Any reply is discarded, so a failed call is only logged.
			await LambdaCall(AWS_LAMBDA_SET_PROPERTIES, JsonConvert.SerializeObject(properties));
		}
	}
}

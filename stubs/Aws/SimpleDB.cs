// Stand-in for AWSSDK.SimpleDB: a client whose Select runs over the domains in cloud/simpledb.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Amazon.CognitoIdentity;
using Amazon.Runtime;
using Amazon.SimpleDB.Model;
using Newtonsoft.Json;

namespace Amazon.SimpleDB
{
    public class AmazonSimpleDBConfig
    {
        public RegionEndpoint RegionEndpoint { get; set; }
    }

    public class AmazonSimpleDBException : AmazonServiceException
    {
        public AmazonSimpleDBException(string message, string errorCode)
            : base(message, ErrorType.Sender, errorCode, Guid.NewGuid().ToString(), HttpStatusCode.BadRequest)
        {
        }
    }

    public class AmazonSimpleDBClient
    {
        // SELECT * FROM `Domain` [WHERE attr op 'value' [and ...]] [LIMIT n], keywords in any case.
        static readonly Regex Token = new Regex(@"\s*(`(?:[^`]|``)*`|'(?:[^']|'')*'|""(?:[^""]|"""")*""|!=|>=|<=|=|>|<|[\w.$*-]+)");

        readonly CognitoAWSCredentials _credentials;

        public AmazonSimpleDBClient(AWSCredentials credentials, AmazonSimpleDBConfig config)
        {
            _credentials = credentials as CognitoAWSCredentials;
        }

        public async Task<SelectResponse> SelectAsync(SelectRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Credentials other than CognitoAWSCredentials are refused here, unlike the AWS SDK,
            // which accepts any AWSCredentials.
            if (_credentials == null)
                throw new AmazonSimpleDBException("The request has no credentials.", "AuthMissingFailure");
            _credentials.RequireIdentity();
            return await Task.Run(() => Select(request.SelectExpression, request.NextToken), cancellationToken);
        }

        /// <summary>A page holds LIMIT items (100 without one); NextToken is where the next page starts.</summary>
        static SelectResponse Select(string expression, string nextToken)
        {
            var tokens = new List<string>();
            var at = 0;
            for (var m = Token.Match(expression); m.Success && m.Index == at; m = m.NextMatch())
            {
                tokens.Add(m.Groups[1].Value);
                at = m.Index + m.Length;
            }
            // Only SELECT * with conditions joined by AND and an optional LIMIT is understood,
            // while SimpleDB also takes attribute lists, count(*), itemName(), OR, like, between,
            // in, is null and order by, which all give InvalidQueryExpression here.
            if (expression.Substring(at).Trim().Length > 0 || tokens.Count < 4 || !Keyword(tokens[0], "select") || tokens[1] != "*" || !Keyword(tokens[2], "from"))
                throw Invalid(expression);

            var domainName = Unquote(tokens[3]);
            var conditions = new List<Func<Dictionary<string, string>, bool>>();
            var limit = 100;
            var i = 4;
            if (i < tokens.Count && Keyword(tokens[i], "where"))
            {
                do
                {
                    if (i + 3 >= tokens.Count || !tokens[i + 3].StartsWith("'") && !tokens[i + 3].StartsWith("\""))
                        throw Invalid(expression);
                    conditions.Add(Condition(Unquote(tokens[i + 1]), tokens[i + 2], Unquote(tokens[i + 3]), expression));
                    i += 4;
                } while (i < tokens.Count && Keyword(tokens[i], "and"));
            }
            if (i < tokens.Count && Keyword(tokens[i], "limit"))
            {
                if (i + 1 >= tokens.Count || !int.TryParse(tokens[i + 1], out limit) || limit < 1 || limit > 2500)
                    throw Invalid(expression);
                i += 2;
            }
            if (i != tokens.Count)
                throw Invalid(expression);

            List<StoredItem> domain;
            if (!LoadDomains().TryGetValue(domainName, out domain))
                throw new AmazonSimpleDBException("The specified domain does not exist.", "NoSuchDomain");

            // Each stored attribute holds one value here, while a SimpleDB attribute can hold
            // several and a comparison holds when any of them matches.
            var matching = domain.Where(item => conditions.All(c => c(item.Attributes))).ToList();
            // A NextToken that is not a number throws FormatException here, unlike SimpleDB, which
            // answers with its InvalidNextToken error.
            var start = nextToken == null ? 0 : int.Parse(nextToken);
            return new SelectResponse
            {
                NextToken = start + limit < matching.Count ? (start + limit).ToString() : null,
                Items = matching.Skip(start).Take(limit)
                    .Select(item => new Item
                    {
                        Name = item.Name,
                        Attributes = item.Attributes.Select(a => new Model.Attribute { Name = a.Key, Value = a.Value }).ToList(),
                    }).ToList(),
            };
        }

        /// <summary>Values compare as strings, character by character, as SimpleDB compares them.</summary>
        static Func<Dictionary<string, string>, bool> Condition(string name, string op, string value, string expression)
        {
            Func<int, bool> test;
            switch (op)
            {
                case "=": test = c => c == 0; break;
                case "!=": test = c => c != 0; break;
                case ">": test = c => c > 0; break;
                case ">=": test = c => c >= 0; break;
                case "<": test = c => c < 0; break;
                case "<=": test = c => c <= 0; break;
                default: throw Invalid(expression);
            }
            return attributes =>
            {
                string actual;
                return attributes.TryGetValue(name, out actual) && test(string.CompareOrdinal(actual, value));
            };
        }

        static bool Keyword(string token, string keyword)
        {
            return string.Equals(token, keyword, StringComparison.OrdinalIgnoreCase);
        }

        static string Unquote(string token)
        {
            var quote = token[0];
            if (quote != '`' && quote != '\'' && quote != '"')
                return token;
            return token.Substring(1, token.Length - 2).Replace(new string(quote, 2), quote.ToString());
        }

        static AmazonSimpleDBException Invalid(string expression)
        {
            return new AmazonSimpleDBException("The specified query expression syntax is not valid: " + expression, "InvalidQueryExpression");
        }

        static Dictionary<string, List<StoredItem>> LoadDomains()
        {
            var path = Environment.GetEnvironmentVariable("SIMPLEDB_DATA") ?? Path.Combine(AppContext.BaseDirectory, "cloud", "simpledb.json");
            return JsonConvert.DeserializeObject<Dictionary<string, List<StoredItem>>>(File.ReadAllText(path));
        }

        class StoredItem
        {
            public string Name { get; set; }
            public Dictionary<string, string> Attributes { get; set; }
        }
    }
}

namespace Amazon.SimpleDB.Model
{
    public class SelectRequest
    {
        public SelectRequest(string selectExpression)
        {
            SelectExpression = selectExpression;
        }

        public string SelectExpression { get; set; }
        public string NextToken { get; set; }
    }

    public class SelectResponse
    {
        public List<Item> Items { get; set; }
        public string NextToken { get; set; }
    }

    public class Item
    {
        public string Name { get; set; }
        public List<Attribute> Attributes { get; set; }
    }

    public class Attribute
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}

// Stand-in for the records service that the workflow steps post to, an outside server that can't
// be had here. It keeps items in memory and serves the four calls as the steps send them: every
// reply is computed from what was stored and what was sent. Replies are compact JSON without nulls;
// a refused call gets {"Error":"<reason>"} with status 200, an unknown path 404.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RecordsService
{
    public class RecordsServer : IDisposable
    {
        // Interested parties get the role that GrantAccess gives new users by default.
        private const string InterestedPartyRole = "1073741830";

        private static readonly JsonSerializerSettings ReplySettings =
            new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, Formatting = Formatting.None };

        private readonly HttpListener listener = new HttpListener();
        private readonly string apiKey;
        private readonly List<Item> items = new List<Item>();
        private readonly Dictionary<string, HashSet<string>> myItems = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        private int count;

        public RecordsServer(string prefix, string apiKey)
        {
            this.apiKey = apiKey;
            listener.Prefixes.Add(prefix);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    return;
                }

                var response = context.Response;
                try
                {
                    string body;
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    {
                        body = reader.ReadToEnd();
                    }

                    var reply = Route(context.Request.HttpMethod, context.Request.Url.AbsolutePath, context.Request.QueryString, body);
                    if (reply == null)
                    {
                        response.StatusCode = 404;
                        continue;
                    }

                    var data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply, ReplySettings));
                    response.ContentType = "application/json";
                    response.ContentLength64 = data.Length;
                    response.OutputStream.Write(data, 0, data.Length);
                }
                finally
                {
                    // Close, not Dispose: Dispose aborts the connection that the client keeps alive.
                    response.Close();
                }
            }
        }

        /// <summary>
        /// The reply for one call, or null for a path that this service does not serve.
        /// </summary>
        private object Route(string method, string path, NameValueCollection query, string body)
        {
            if (method != "POST")
                return null;
            path = Regex.Replace(path, "/+", "/").Trim('/');
            var access = Regex.Match(path, "^Provisionable/([^/]+)/(Grant|Remove)AccessByCode$", RegexOptions.IgnoreCase);
            try
            {
                if (path.Equals("API/Provision", StringComparison.OrdinalIgnoreCase))
                    return Provision(query, JObject.Parse(body));
                if (path.Equals("api2-anon/Retrieve/ByCode", StringComparison.OrdinalIgnoreCase))
                    return Retrieve(JObject.Parse(body));
                if (access.Success)
                    return ChangeAccess(access.Groups[1].Value, access.Groups[2].Value.Equals("Grant", StringComparison.OrdinalIgnoreCase), query, JObject.Parse(body));
                return null;
            }
            catch (RequestError ex)
            {
                return new { Error = ex.Message };
            }
            catch (JsonException ex)
            {
                return new { Error = "Unreadable request body: " + ex.Message };
            }
        }

        private object Provision(NameValueCollection query, JObject body)
        {
            CheckKey(query["APIKey"]);
            var title = Required(body, "Title");
            var type = Required(body, "TypeGuid");

            Item parent = null;
            var parentCode = (string)body["ParentCode"];
            if (!string.IsNullOrEmpty(parentCode))
            {
                parent = items.FirstOrDefault(i => string.Equals(i.Code, parentCode, StringComparison.OrdinalIgnoreCase));
                if (parent == null)
                    throw new RequestError($"No parent item with code {parentCode}");
            }

            string basePath;
            if (parent != null)
                basePath = parent.ServerRelativeUrl;
            else if (Uri.TryCreate(query["SPHostUrl"], UriKind.Absolute, out var host))
                basePath = host.AbsolutePath.TrimEnd('/');
            else
                throw new RequestError("SPHostUrl must be an absolute URL");

            count++;
            var item = new Item
            {
                Id = Guid.NewGuid().ToString("D"),
                Number = count,
                Code = $"R{count:D5}",
                Type = type,
                Title = title,
                Secure = (bool?)body["Secure"] ?? false,
                TemplateId = (string)body["TemplateId"] ?? "",
                DefaultProperties = body["DefaultProperties"],
                ParentCode = parent?.Code ?? "",
                ParentTitle = parent?.Title ?? "",
                Status = "Provisioned",
            };
            item.ServerRelativeUrl = basePath + "/" + item.Code;
            foreach (var name in Names((string)body["InterestedParties"]))
                item.Access[name] = InterestedPartyRole;
            items.Add(item);
            return Reply(item);
        }

        private object Retrieve(JObject body)
        {
            CheckKey((string)body["APIKey"]);
            return Reply(Find(Required(body, "Type"), Required(body, "Code")));
        }

        private object ChangeAccess(string type, bool grant, NameValueCollection query, JObject body)
        {
            CheckKey(query["APIKey"]);
            var item = Find(type, Required(body, "code"));
            var names = Names(Required(body, "userNames")).ToList();
            if (!grant)
            {
                names.ForEach(name => item.Access.Remove(name));
                return new { item.Code, item.Access };
            }

            var role = Required(body, "roleId");
            var addToMy = string.Equals((string)body["addToMy"], "True", StringComparison.OrdinalIgnoreCase);
            foreach (var name in names)
            {
                item.Access[name] = role;
                if (!addToMy)
                    continue;
                if (!myItems.TryGetValue(name, out var mine))
                    myItems[name] = mine = new HashSet<string>();
                mine.Add(item.Code);
            }
            return new { item.Code, item.Access };
        }

        private void CheckKey(string given)
        {
            if (given != apiKey)
                throw new RequestError("Invalid API key");
        }

        private Item Find(string type, string code)
        {
            var item = items.FirstOrDefault(i => string.Equals(i.Type, type, StringComparison.OrdinalIgnoreCase)
                && string.Equals(i.Code, code, StringComparison.OrdinalIgnoreCase));
            if (item == null)
                throw new RequestError($"No item of type {type} with code {code}");
            return item;
        }

        private static string Required(JObject body, string name)
        {
            var value = (string)body[name];
            if (string.IsNullOrWhiteSpace(value))
                throw new RequestError($"{name} is required");
            return value;
        }

        private static IEnumerable<string> Names(string list)
        {
            return (list ?? "").Split(';').Select(n => n.Trim()).Where(n => n.Length > 0);
        }

        private static object Reply(Item item)
        {
            return new { item.Id, item.Code, item.ServerRelativeUrl, item.Title, item.ParentCode, item.ParentTitle, item.Status, item.Number };
        }

        private class Item
        {
            public string Id, Code, Type, Title, TemplateId, ParentCode, ParentTitle, Status, ServerRelativeUrl;
            public int Number;
            public bool Secure;
            public JToken DefaultProperties;
            public readonly Dictionary<string, string> Access = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        private class RequestError : Exception
        {
            public RequestError(string message) : base(message)
            {
            }
        }
    }
}

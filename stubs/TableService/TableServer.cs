// Stand-in for the Azure table service of development storage: a small in-memory server on HttpListener
// that answers the AtomPub requests of WCF Data Services' DataServiceContext (tables; entities with
// $filter of eq comparisons joined by and, $top, MERGE, If-Match; $batch of one changeset).
// Request signatures are not checked. Start: mono TableService.exe [port], port 10002 by default.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace TableService
{
    public class TableServer
    {
        private const string DataServices = "http://schemas.microsoft.com/ado/2007/08/dataservices";
        private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom", D = DataServices, M = DataServices + "/metadata";
        private static readonly Regex Resource = new Regex(@"^(\w+)(?:\((.*)\))?$");
        private static readonly Regex Comparison = new Regex(@"(\w+) eq '((?:[^']|'')*)'");
        private static readonly Regex Boundary = new Regex(@"boundary=([^;\s]+)");

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _baseAddress;
        private Dictionary<string, SortedDictionary<string, Entity>> _tables = new Dictionary<string, SortedDictionary<string, Entity>>();
        private int _version;

        private class Entity
        {
            public XElement Properties;
            public string ETag;
        }

        private class Reply
        {
            public int Status;
            public string ETag;
            public XElement Body;

            // a created resource is found at its entry's id
            public string Location
            {
                get { return Status == 201 ? (string)Body.Element(Atom + "id") : null; }
            }
        }

        public static void Main(string[] args)
        {
            var server = new TableServer(args.Length > 0 ? int.Parse(args[0]) : 10002);
            server.Start();
            Console.WriteLine("Table service stand-in listening at " + server._baseAddress);
            Thread.Sleep(Timeout.Infinite);
        }

        public TableServer(int port)
        {
            _baseAddress = "http://127.0.0.1:" + port + "/devstoreaccount1/";
            _listener.Prefixes.Add(_baseAddress);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() => { while (true) Answer(_listener.GetContext()); }) { IsBackground = true }.Start();
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            string body, text = "", contentType = "application/atom+xml;charset=utf-8";
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            try
            {
                var path = RelativePath(request.Url);
                if (path == "$batch")
                {
                    var batch = "batchresponse_" + Guid.NewGuid();
                    text = Batch(body, Boundary.Match(request.ContentType).Groups[1].Value, batch);
                    response.StatusCode = (int)HttpStatusCode.Accepted;
                    contentType = "multipart/mixed; boundary=" + batch;
                }
                else
                {
                    var reply = Handle(request.HttpMethod, path, request.QueryString, request.Headers["If-Match"], body);
                    response.StatusCode = reply.Status;
                    if (reply.ETag != null) response.AddHeader("ETag", reply.ETag);
                    if (reply.Location != null) response.AddHeader("Location", reply.Location);
                    text = Xml(reply);
                }
            }
            catch (Exception)
            {
                // Errors here carry no body, whether a 400 from a thrown exception or a 404, 409
                // or 412 from Handle, unlike the Azure table service, which returns an XML error
                // body with an error code.
                response.StatusCode = (int)HttpStatusCode.BadRequest;
            }
            var bytes = Encoding.UTF8.GetBytes(text);
            response.ContentType = contentType;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        private Reply Handle(string method, string path, NameValueCollection query, string ifMatch, string body)
        {
            var resource = Resource.Match(path);
            if (!resource.Success) return new Reply { Status = 400 };
            var name = resource.Groups[1].Value;
            var key = resource.Groups[2].Value;

            if (name == "Tables")
            {
                if (method == "GET") return new Reply { Status = 200, Body = Feed(name, _tables.Keys.Select(TableEntry)) };
                if (method == "DELETE") return new Reply { Status = _tables.Remove(Unquote(key.Trim('\''))) ? 204 : 404 };
                var table = Properties(body).Element(D + "TableName").Value;
                if (_tables.ContainsKey(table)) return new Reply { Status = 409 };
                // Any table name is accepted, unlike the Azure table service, which rejects names
                // that are not 3 to 63 alphanumeric characters starting with a letter.
                _tables[table] = new SortedDictionary<string, Entity>(StringComparer.Ordinal);
                return new Reply { Status = 201, Body = TableEntry(table) };
            }

            SortedDictionary<string, Entity> rows;
            if (!_tables.TryGetValue(name, out rows)) return new Reply { Status = 404 };
            Entity entity;
            if (method == "POST")
            {
                entity = Stamp(Properties(body));
                key = Key(entity.Properties);
                if (rows.ContainsKey(key)) return new Reply { Status = 409 };
                rows[key] = entity;
                return new Reply { Status = 201, ETag = entity.ETag, Body = Entry(name, entity) };
            }
            if (key == "" && method == "GET")
            {
                var comparisons = Comparison.Matches(query["$filter"] ?? "").Cast<Match>().ToList();
                var found = rows.Values.Where(e => comparisons.All(c =>
                    (string)e.Properties.Element(D + c.Groups[1].Value) == Unquote(c.Groups[2].Value)));
                // All matching rows come back in one response, unlike the Azure table service,
                // which returns at most 1000 entities per response and a continuation token for
                // the rest.
                if (query["$top"] != null) found = found.Take(int.Parse(query["$top"]));
                return new Reply { Status = 200, Body = Feed(name, found.Select(e => Entry(name, e))) };
            }

            if (!rows.TryGetValue(key, out entity)) return new Reply { Status = 404 };
            if (method == "GET") return new Reply { Status = 200, ETag = entity.ETag, Body = Entry(name, entity) };
            if (ifMatch != null && ifMatch != "*" && ifMatch != entity.ETag) return new Reply { Status = 412 };
            if (method == "DELETE")
            {
                rows.Remove(key);
                return new Reply { Status = 204 };
            }
            // PUT, which the Azure table service takes as a whole-entity replace, gets 405 here;
            // only MERGE updates.
            if (method != "MERGE") return new Reply { Status = 405 };
            var merged = new XElement(entity.Properties);
            foreach (var property in Properties(body).Elements())
            {
                merged.Elements(property.Name).Remove();
                merged.Add(property);
            }
            rows[key] = entity = Stamp(merged);
            return new Reply { Status = 204, ETag = entity.ETag };
        }

        // Applies the changeset's operations as a whole: on the first that fails, the tables are put back
        // and the changeset response carries that operation's answer alone.
        private string Batch(string body, string boundary, string batch)
        {
            var saved = _tables.ToDictionary(t => t.Key, t => new SortedDictionary<string, Entity>(t.Value, StringComparer.Ordinal));
            var answer = new StringBuilder();
            foreach (var changeset in Parts(body.Replace("\r\n", "\n"), boundary))
            {
                var changesetResponse = "changesetresponse_" + Guid.NewGuid();
                var answers = new List<string>();
                // Operations are not checked for a shared partition key or a count of at most 100,
                // both of which the Azure table service requires of a changeset.
                foreach (var operation in Parts(changeset, Boundary.Match(changeset).Groups[1].Value))
                {
                    var request = operation.Substring(operation.IndexOf("\n\n") + 2);
                    var headEnd = request.IndexOf("\n\n");
                    var lines = request.Substring(0, headEnd).Split('\n');
                    var headers = lines.Skip(1).ToDictionary(l => l.Substring(0, l.IndexOf(':')), l => l.Substring(l.IndexOf(':') + 1).Trim());
                    var requestLine = lines[0].Split(' ');
                    string ifMatch, contentId;
                    headers.TryGetValue("If-Match", out ifMatch);
                    headers.TryGetValue("Content-ID", out contentId);

                    var reply = Handle(requestLine[0], RelativePath(new Uri(requestLine[1])), new NameValueCollection(), ifMatch, request.Substring(headEnd + 2).TrimEnd());
                    var text = "Content-Type: application/http\r\nContent-Transfer-Encoding: binary\r\n\r\nHTTP/1.1 " + reply.Status + " "
                        + (HttpStatusCode)reply.Status + "\r\nContent-ID: " + contentId + "\r\n"
                        + (reply.ETag == null ? "" : "ETag: " + reply.ETag + "\r\n")
                        + (reply.Location == null ? "" : "Location: " + reply.Location + "\r\n")
                        + "Content-Type: application/atom+xml;charset=utf-8\r\n\r\n" + Xml(reply) + "\r\n";
                    if (reply.Status >= 300)
                    {
                        _tables = saved;
                        answers = new List<string> { text };
                        break;
                    }
                    answers.Add(text);
                }
                answer.Append("--" + batch + "\r\nContent-Type: multipart/mixed; boundary=" + changesetResponse + "\r\n\r\n");
                foreach (var text in answers) answer.Append("--" + changesetResponse + "\r\n" + text);
                answer.Append("--" + changesetResponse + "--\r\n");
            }
            return answer.Append("--" + batch + "--\r\n").ToString();
        }

        private string RelativePath(Uri url)
        {
            return Uri.UnescapeDataString(url.AbsolutePath).Substring(new Uri(_baseAddress).AbsolutePath.Length);
        }

        private static IEnumerable<string> Parts(string body, string boundary)
        {
            return body.Split(new[] { "--" + boundary }, StringSplitOptions.None).Skip(1).Where(p => !p.StartsWith("--")).Select(p => p.TrimStart());
        }

        private static XElement Properties(string body)
        {
            return XElement.Parse(body).Descendants(M + "properties").First();
        }

        private static string Unquote(string literal)
        {
            return literal.Replace("''", "'");
        }

        private static string Key(XElement properties)
        {
            return "PartitionKey='" + ((string)properties.Element(D + "PartitionKey")).Replace("'", "''")
                + "',RowKey='" + ((string)properties.Element(D + "RowKey")).Replace("'", "''") + "'";
        }

        private Entity Stamp(XElement properties)
        {
            properties.Elements(D + "Timestamp").Remove();
            properties.Add(new XElement(D + "Timestamp", new XAttribute(M + "type", "Edm.DateTime"), DateTime.UtcNow.ToString("o")));
            return new Entity { Properties = properties, ETag = "W/\"" + ++_version + "\"" };
        }

        private XElement Entry(string name, Entity entity)
        {
            return Entry(name + "(" + Key(entity.Properties) + ")", entity.Properties, new XAttribute(M + "etag", entity.ETag));
        }

        private XElement TableEntry(string table)
        {
            return Entry("Tables('" + table.Replace("'", "''") + "')", new XElement(M + "properties", new XElement(D + "TableName", table)));
        }

        private XElement Entry(string link, XElement properties, params object[] attributes)
        {
            return new XElement(Atom + "entry", attributes,
                new XElement(Atom + "id", _baseAddress + link),
                new XElement(Atom + "link", new XAttribute("rel", "edit"), new XAttribute("href", _baseAddress + link)),
                new XElement(Atom + "content", new XAttribute("type", "application/xml"), properties));
        }

        private XElement Feed(string name, IEnumerable<XElement> entries)
        {
            return new XElement(Atom + "feed", new XAttribute(XNamespace.Xmlns + "d", D), new XAttribute(XNamespace.Xmlns + "m", M),
                new XElement(Atom + "id", _baseAddress + name), entries);
        }

        private static string Xml(Reply reply)
        {
            return reply.Body == null ? "" : "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + reply.Body.ToString(SaveOptions.DisableFormatting);
        }
    }
}

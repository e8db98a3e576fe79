// A stand-in for a kintone server, for trying and testing ElraRel: not kintone.
// Reached as an HTTP proxy: it answers CONNECT, then speaks TLS itself with cert.pem and key.pem.
// Arguments: [port (18443)] [proxy user:password] [Basic user:password]
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace KintoneStub {
	public class Stub {
		public readonly List<object> Users = new() { new { id = "1", code = "admin", name = "Administrator" } };
		public readonly Dictionary<string, JObject> Forms = new() { ["1"] = JObject.Parse("{name:{type:'SINGLE_LINE_TEXT',code:'name',label:'Name'},price:{type:'NUMBER',code:'price',label:'Price'}}") };
		public readonly Dictionary<string, List<JObject>> Records = new() { ["1"] = new() };
		readonly Dictionary<string, (Queue<JObject> rest, int size)> cursors = new();
		readonly TcpListener listener;
		readonly X509Certificate2 cert;
		readonly string proxyAuth, basicAuth, login = Basic("admin:secret");
		int lastId, lastCursor;

		public static async Task Main(string[] args) {
			var stub = new Stub(args.Length > 0 ? int.Parse(args[0]) : 18443, args.ElementAtOrDefault(1), args.ElementAtOrDefault(2));
			Console.WriteLine("kintone stand-in: proxy at " + stub.listener.LocalEndpoint);
			await stub.Serve();
		}

		public Stub(int port, string proxyUser = null, string basicUser = null) {
			string dir = AppContext.BaseDirectory;
			using var pem = X509Certificate2.CreateFromPemFile(Path.Combine(dir, "cert.pem"), Path.Combine(dir, "key.pem"));
			cert = X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pfx), null);
			proxyAuth = proxyUser == null ? null : "Basic " + Basic(proxyUser);
			basicAuth = basicUser == null ? null : "Basic " + Basic(basicUser);
			listener = new TcpListener(System.Net.IPAddress.Loopback, port);
			listener.Start();
		}

		static string Basic(string login) => Convert.ToBase64String(Encoding.UTF8.GetBytes(login));

		public async Task Serve() {
			while (true) _ = Tunnel(await listener.AcceptTcpClientAsync());
		}

		async Task Tunnel(TcpClient client) {
			using (client) {
				Stream stream = client.GetStream();
				var (_, connect) = await ReadHead(stream);
				if (proxyAuth != null && connect.GetValueOrDefault("proxy-authorization") != proxyAuth) {
					await Write(stream, "407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"kintone stand-in\"\r\nContent-Length: 0", "");
					return;
				}
				await Write(stream, "200 Connection Established", "");
				var ssl = new SslStream(stream);
				await ssl.AuthenticateAsServerAsync(cert);
				var (line, head) = await ReadHead(ssl);
				var body = new byte[int.Parse(head.GetValueOrDefault("content-length", "0"))];
				await ssl.ReadExactlyAsync(body);
				var (status, answer) = Answer(line.Split(' ')[0], line.Split(' ')[1], head, Encoding.UTF8.GetString(body));
				var json = JsonConvert.SerializeObject(answer);
				await Write(ssl, status + " -\r\nContent-Type: application/json\r\nContent-Length: " + Encoding.UTF8.GetByteCount(json) + "\r\nConnection: close", json);
			}
		}

		static async Task<(string, Dictionary<string, string>)> ReadHead(Stream stream) {
			var text = new StringBuilder();
			var one = new byte[1];
			while (!text.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(one) == 1) text.Append((char)one[0]);
			var lines = text.ToString().Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
			return (lines[0], lines.Skip(1).Select(l => l.Split(':', 2)).ToDictionary(h => h[0].ToLowerInvariant(), h => h[1].Trim()));
		}

		static async Task Write(Stream stream, string status, string body) {
			await stream.WriteAsync(Encoding.UTF8.GetBytes("HTTP/1.1 " + status + "\r\n\r\n" + body));
		}

		static (int, object) Error(int status, string code, string message) => (status, new { code, id = Guid.NewGuid().ToString("N"), message });

		(int, object) Answer(string method, string target, Dictionary<string, string> head, string body) {
			if (basicAuth != null && head.GetValueOrDefault("authorization") != basicAuth) return Error(401, "CB_BA01", "Basic authentication failed.");
			if (head.GetValueOrDefault("x-cybozu-authorization") != login) return Error(401, "CB_WA01", "Password authentication failed.");
			var path = target.Split('?')[0];
			var args = HttpUtility.ParseQueryString(target.Split('?').ElementAtOrDefault(1) ?? "");
			JObject json;
			try {
				json = method == "GET" ? new JObject { ["app"] = args["app"] } : JObject.Parse(body);
			} catch (JsonReaderException) {
				return Error(400, "CB_IJ01", "The body is not JSON.");
			}
			lock (Records) {
				if (path == "/v1/users.json") return (200, new { users = Users.Skip(int.Parse(args["offset"] ?? "0")).Take(int.Parse(args["size"] ?? "100")) });
				if (path == "/k/v1/records/cursor.json" && method == "GET") {
					if (!cursors.TryGetValue(args["id"] ?? "", out var cursor)) return Error(404, "GAIA_CU01", "No such cursor.");
					var records = new List<JObject>();
					while (records.Count < cursor.size && cursor.rest.TryDequeue(out var r)) records.Add(r);
					if (cursor.rest.Count == 0) cursors.Remove(args["id"]);
					return (200, new { records, next = cursor.rest.Count > 0 });
				}
				string app = (string)json["app"] ?? "";
				if (!Forms.TryGetValue(app, out var form)) return Error(404, "GAIA_AP01", "No such app.");
				if (path == "/k/v1/app/form/fields.json") return (200, new { properties = form, revision = "1" });
				if (path == "/k/v1/records/cursor.json") {
					var found = Query(app, (string)json["query"] ?? "");
					if (found == null) return Error(400, "GAIA_IQ11", "The query is not valid.");
					// A cursor here lives until its last page is read and takes any size. Kintone
					// refuses a size over 500 and drops unused cursors after a time.
					cursors[(++lastCursor).ToString()] = (new Queue<JObject>(found), (int?)json["size"] ?? 100);
					return (200, new { id = lastCursor.ToString(), totalCount = found.Count.ToString() });
				}
				if (path != "/k/v1/record.json") return Error(404, "CB_NF01", "No such API.");
				var fields = (JObject)json["record"] ?? new JObject();
				var unknown = fields.Properties().FirstOrDefault(f => !form.ContainsKey(f.Name));
				if (unknown != null) return Error(400, "CB_VA01", "The form has no field " + unknown.Name + ".");
				if (method == "POST") return (200, new { id = Store(app, fields), revision = "1" });
				// The record's "revision" in the request is ignored, whereas kintone refuses a PUT
				// whose revision does not match.
				var record = Records[app].FirstOrDefault(r => (string)r["$id"]["value"] == (string)json["id"]);
				if (record == null) return Error(404, "GAIA_RE01", "No such record.");
				foreach (var f in fields.Properties()) record[f.Name] = Field(form, f);
				record["$revision"]["value"] = ((int)record["$revision"]["value"] + 1).ToString();
				return (200, new { revision = record["$revision"]["value"] });
			}
		}

		/// <summary>Stores the fields {code:{value}} as a new record of the app; gives its $id.</summary>
		public string Store(string app, JObject fields) {
			var record = JObject.Parse("{$id:{type:'__ID__',value:'" + ++lastId + "'},$revision:{type:'__REVISION__',value:'1'}}");
			foreach (var f in fields.Properties()) record[f.Name] = Field(Forms[app], f);
			lock (Records) Records[app].Add(record);
			return lastId.ToString();
		}

		static JObject Field(JObject form, JProperty f) => new JObject { ["type"] = form[f.Name]["type"], ["value"] = f.Value["value"] };

		/// <summary>The app's records that match the query, in its order; null when it is not valid.</summary>
		List<JObject> Query(string app, string query) {
			var m = Regex.Match(query, @"^\s*(?:(?<c>[\w$]+)\s*(?<o>!=|<=|>=|=|<|>|like)\s*(?:""(?<v>[^""]*)""|(?<v>-?[\d.]+))(?:\s+and\s+(?=[\w$])|\s*(?=order|$)))*(?:order\s+by\s+(?:(?<s>[\w$]+)\s+(?<d>asc|desc)\s*(?:,\s*|$))+)?$");
			var c = m.Groups["c"].Captures.Select(x => x.Value).ToList();
			var s = m.Groups["s"].Captures.Select(x => x.Value).ToList();
			if (!m.Success || c.Concat(s).Any(x => !Forms[app].ContainsKey(x) && x != "$id")) return null;
			string Value(JObject r, string code) => (string)r[code]?["value"] ?? "";
			var found = Records[app].Where(r => c.Select((code, i) => {
				string op = m.Groups["o"].Captures[i].Value, a = Value(r, code), b = m.Groups["v"].Captures[i].Value;
				int d = Compare(a, b);
				return op == "like" ? a.Contains(b) : op == "=" ? d == 0 : op == "!=" ? d != 0 : op == "<" ? d < 0 : op == ">" ? d > 0 : op == "<=" ? d <= 0 : d >= 0;
			}).All(x => x)).ToList();
			found.Sort((x, y) => s.Select((code, i) => Compare(Value(x, code), Value(y, code)) * (m.Groups["d"].Captures[i].Value == "desc" ? -1 : 1)).FirstOrDefault(d => d != 0));
			return found;
		}

		static int Compare(string a, string b) => decimal.TryParse(a, out var x) && decimal.TryParse(b, out var y) ? x.CompareTo(y) : string.CompareOrdinal(a, b);
	}
}

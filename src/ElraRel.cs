/*
 * Wraps the kintone REST API for a given subdomain and domain: reading an app's form fields,
 * reading records through a cursor, adding and updating one record, and listing users. Each call
 * first widens the process-wide TLS settings, then builds its own HttpClient through CreateClient,
 * which applies the chosen proxy mode. It then attaches the same JSON Accept,
 * X-Cybozu-Authorization, optional Basic and Host headers. No state is kept between calls, and
 * every client is disposed when its call ends. Record writes return a KitResponse, while reads
 * return dynamic JSON or ArrayLists of JSON records.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Net.Http;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace ElraRel {
	/// <summary>
	/// Kintone
	/// </summary>
	public class Kintone {
		/// <summary>
		/// クライアントを作成
		/// プロキシ無し（デフォルト): 'noproxy' | システムプロキシ使用（OS）: 'system' | 手動プロクシを使う: 'manual'
		/// </summary>
		public static HttpClient CreateClient(string useproxy, string proxyhost, string proxyport, string proxyuser, string proxypassword) {
			// Only "system" and "manual" build a handler. Any other value, including null or
			// "noproxy", falls to the default case and returns a plain HttpClient with no handler
			// settings.
			HttpClientHandler hc = null;
			switch (useproxy) {
				case "system":
					hc = new HttpClientHandler {
						Proxy = WebRequest.GetSystemWebProxy(),
						UseProxy = true
					};
					// proxyuser must not be null here or in the manual case. An empty string means
					// no explicit login, so the system case falls back to the current user's
					// default credentials.
					if (proxyuser.Length > 0) {
						hc.UseDefaultCredentials = false;
						hc.Proxy.Credentials = new NetworkCredential(proxyuser, proxypassword);
					} else {
						hc.UseDefaultCredentials = true;
						hc.Proxy.Credentials = CredentialCache.DefaultCredentials;
					}
					return new HttpClient(hc);
				case "manual":
					hc = new HttpClientHandler {
						Proxy = new System.Net.WebProxy("http://" + proxyhost + ":" + proxyport, false),
						UseProxy = true
					};
					if (proxyuser.Length > 0) {
						hc.UseDefaultCredentials = false;
						hc.Proxy.Credentials = new NetworkCredential(proxyuser, proxypassword);
					}
					return new HttpClient(hc);
				default:
					return new HttpClient();
			}
		}

		/// <summary>
		/// フォーム取得
		/// </summary>
		public static async Task<Object> Form(string subdomain, string app, string auth, string basic, string useproxy, string proxyhost, string proxyport, string proxyuser, string proxypassword, string domain = "cybozu.com") {
			// This setting is static on ServicePointManager, so it changes TLS 1.0, 1.1 and 1.2
			// availability for every connection in the process, not just this call.
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

			using (HttpClient client = Kintone.CreateClient(useproxy, proxyhost, proxyport, proxyuser, proxypassword)) {
				client.BaseAddress = new Uri("https://" + subdomain + "." + domain + "/k/v1/app/form/");
				client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
				client.DefaultRequestHeaders.Add("X-Cybozu-Authorization", auth);
				if (basic.Length > 0) {
					client.DefaultRequestHeaders.Add("Authorization", "Basic " + basic);
				}
				// The Host header is set explicitly with the port, so requests carry
				// "sub.cybozu.com:443" rather than the host alone.
				client.DefaultRequestHeaders.Host = subdomain + "." + domain + ":443";

				HttpResponseMessage response = await client.GetAsync("fields.json?app=" + app);
				// Only a success status yields the parsed field definitions as a dynamic object.
				// Any other status returns null without reading the body.
				if (response.IsSuccessStatusCode) {
					return JsonConvert.DeserializeObject<dynamic>(response.Content.ReadAsStringAsync().Result);
				}

				return null;
			}

		}

		/// <summary>
		/// データ取得 sortは、order by に続く並び順 (既定: '$id asc')
		/// </summary>
		public static async Task<ArrayList> Get(string subdomain, string app, string query, string sort, string auth, string basic, string useproxy, string proxyhost, string proxyport, string proxyuser, string proxypassword, string domain = "cybozu.com") {
			string id = "";
			ArrayList res = new ArrayList();

			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

			using (HttpClient client = Kintone.CreateClient(useproxy, proxyhost, proxyport, proxyuser, proxypassword)) {
				Uri url = new Uri("https://" + subdomain + "." + domain + "/k/v1/records/cursor.json");
				client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
				client.DefaultRequestHeaders.Add("X-Cybozu-Authorization", auth);
				if (basic.Length > 0) {
					client.DefaultRequestHeaders.Add("Authorization", "Basic " + basic);
				}
				client.DefaultRequestHeaders.Host = subdomain + "." + domain + ":443";

				// The query text is joined with the sort clause and JSON-escaped by
				// JsonConvert.ToString, which also adds the quotes. For example, query "a = 1"
				// with an empty sort is sent as "a = 1 order by $id asc", asking for pages of 500
				// records.
				string json = await client.PostAsync(
					url,
					new StringContent("{" +
						"app:\"" + app + "\"," +
						"query:" + JsonConvert.ToString(query + " order by " + ((sort.Length > 0) ? sort : "$id asc")) + "," +
						"size:500" +
						"}", Encoding.UTF8, @"application/json")
				).Result.Content.ReadAsStringAsync();
				// The cursor id is taken from the body without checking the status code. The
				// second client below depends on it for every page request.
				id = JsonConvert.DeserializeObject<dynamic>(json).id;
			}

			using (HttpClient client = Kintone.CreateClient(useproxy, proxyhost, proxyport, proxyuser, proxypassword)) {
				client.BaseAddress = new Uri("https://" + subdomain + "." + domain + "/k/v1/records/");
				client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
				client.DefaultRequestHeaders.Add("X-Cybozu-Authorization", auth);
				if (basic.Length > 0) {
					client.DefaultRequestHeaders.Add("Authorization", "Basic " + basic);
				}
				client.DefaultRequestHeaders.Host = subdomain + "." + domain + ":443";

				// Pages are read from the same cursor until the response's next flag is false, and
				// each page's records are appended in order. A failed page returns null, and the
				// records gathered so far are dropped.
				do {
					HttpResponseMessage response = client.GetAsync("cursor.json?id=" + id).Result;
					if (response.IsSuccessStatusCode) {
						dynamic cursor = JsonConvert.DeserializeObject<dynamic>(response.Content.ReadAsStringAsync().Result);
						res.AddRange(cursor.records);
						if (!(bool)cursor.next) break;
						continue;
					}
					return null;
				} while (true);

				return res;
			}
		}

		/// <summary>
		/// POSTメソッドを利用したレコードの登録
		/// </summary>
		public static async Task<KitResponse> Post(string subdomain, string app, string auth, string basic, string useproxy, string proxyhost, string proxyport, string proxyuser, string proxypassword, string record, string domain = "cybozu.com") {
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

			using (HttpClient client = CreateClient(useproxy, proxyhost, proxyport, proxyuser, proxypassword)) {
				Uri url = new Uri("https://" + subdomain + "." + domain + "/k/v1/record.json");
				client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
				client.DefaultRequestHeaders.Add("X-Cybozu-Authorization", auth);
				if (basic.Length > 0) {
					client.DefaultRequestHeaders.Add("Authorization", "Basic " + basic);
				}
				client.DefaultRequestHeaders.Host = subdomain + "." + domain + ":443";

				// The record argument is inserted as raw JSON between braces, so it must be a list
				// of field entries without its own outer braces. The app value is sent quoted.
				byte[] byteArray = await client.PostAsync(
					url,
					new StringContent(
					"{app:\"" + app + "\",record:{" + record + "}}"
					, Encoding.UTF8, @"application/json")
				).Result.Content.ReadAsByteArrayAsync();

				// The body is deserialized whatever the status. The returned KitResponse holds
				// whichever of id, revision, code and message that body contains, and the rest
				// stay null.
				return JsonConvert.DeserializeObject<KitResponse>(Encoding.UTF8.GetString(byteArray, 0, byteArray.Length));
			}
		}

		/// <summary>
		/// PUTメソッドを利用したレコードの更新
		/// </summary>
		public static async Task<KitResponse> Put(string subdomain, string app, string auth, string basic, string useproxy, string proxyhost, string proxyport, string proxyuser, string proxypassword, string id, string record, string domain = "cybozu.com") {
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

			using (HttpClient client = CreateClient(useproxy, proxyhost, proxyport, proxyuser, proxypassword)) {
				Uri url = new Uri("https://" + subdomain + "." + domain + "/k/v1/record.json");
				client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
				client.DefaultRequestHeaders.Add("X-Cybozu-Authorization", auth);
				if (basic.Length > 0) {
					client.DefaultRequestHeaders.Add("Authorization", "Basic " + basic);
				}
				client.DefaultRequestHeaders.Host = subdomain + "." + domain + ":443";

				byte[] byteArray = await client.PutAsync(
					url,
					new StringContent(
					"{app:\"" + app + "\",id:\"" + id + "\",record:{" + record + "}}"
					, Encoding.UTF8, @"application/json")
				).Result.Content.ReadAsByteArrayAsync();

				return JsonConvert.DeserializeObject<KitResponse>(Encoding.UTF8.GetString(byteArray, 0, byteArray.Length));
			}
		}

		/// <summary>
		/// Lists users through offset paging on the /v1/ path, which unlike the other calls has no
		/// /k prefix. It returns null if any page request fails.
		/// </summary>
		public static async Task<ArrayList> User(string subdomain, string auth, string basic, string useproxy, string proxyhost, string proxyport, string proxyuser, string proxypassword, string domain = "cybozu.com") {
			ArrayList res = new ArrayList();

			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

			using (HttpClient client = Kintone.CreateClient(useproxy, proxyhost, proxyport, proxyuser, proxypassword)) {
				int offset = 0;
				int size = 100;
				client.BaseAddress = new Uri("https://" + subdomain + "." + domain + "/v1/");
				client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
				client.DefaultRequestHeaders.Add("X-Cybozu-Authorization", auth);
				if (basic.Length > 0) {
					client.DefaultRequestHeaders.Add("Authorization", "Basic " + basic);
				}
				client.DefaultRequestHeaders.Host = subdomain + "." + domain + ":443";

				do {
					HttpResponseMessage response = await client.GetAsync("users.json?offset=" + offset.ToString() + "&size=" + size.ToString());
					if (response.IsSuccessStatusCode) {
						dynamic users = JsonConvert.DeserializeObject<dynamic>(response.Content.ReadAsStringAsync().Result);
						res.AddRange(users.users);
						// Paging stops as soon as a page holds fewer than 100 users. For example,
						// 250 users take three requests (100, 100, 50). Exactly 200 users also
						// take three, the last returning zero.
						if (!(users.users.Count == size)) break;
						offset += size;
						continue;
					}
					return null;
				} while (true);

				return res;
			}
		}
	}

	/// <summary>
	/// Receives the JSON reply of Post and Put by property name. The four fields are strings, so
	/// numeric ids and revisions arrive as text.
	/// </summary>
	public class KitResponse {
		public string id { get; set; }
		public string code { get; set; }
		public string revision { get; set; }
		public string message { get; set; }
	}
}

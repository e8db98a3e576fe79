using System.Net.Http;
using System.Threading.Tasks;
using ElraRel;
using KintoneStub;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ElraRel.Tests {
	/// <summary>The jobs of Kintone against the kintone stand-in, reached through HTTPS_PROXY (test.runsettings).</summary>
	public class KintoneTests {
		const string Sub = "demo", Domain = "kintone.test", Auth = "YWRtaW46c2VjcmV0", Wrong = "YWRtaW46d3Jvbmc=";
		/// <summary>
		/// Guarded takes "pu:pp" as its proxy user and "bu:bp" for Basic. Stand leaves both
		/// unchecked, so no proxy or Basic values are needed to reach it.
		/// </summary>
		static readonly Stub Stand = new Stub(18444), Guarded = new Stub(18445, "pu:pp", "bu:bp");

		static KintoneTests() {
			// Serve loops forever, so its task is dropped rather than awaited.
			_ = Stand.Serve();
			_ = Guarded.Serve();
		}

		/// <summary>
		/// The proxy password is always "pp", which lets only the user and port vary when testing
		/// Guarded.
		/// </summary>
		static Task<object> Form(string app, string auth = Auth, string basic = "", string mode = "", string port = "", string user = "") =>
			Kintone.Form(Sub, app, auth, basic, mode, "localhost", port, user, "pp", Domain);

		static Task<KitResponse> Post(string record, string auth = Auth) => Kintone.Post(Sub, "1", auth, "", "", "", "", "", "", record, Domain);

		/// <summary>
		/// A null result from Kintone.Get stays null through ?. Otherwise the list is copied to an
		/// object array so the tests can index records dynamically.
		/// </summary>
		static async Task<dynamic[]> Get(string query, string sort = "", string auth = Auth) =>
			(dynamic[])(await Kintone.Get(Sub, "1", query, sort, auth, "", "", "", "", "", "", Domain))?.ToArray(typeof(object));

		[Fact]
		public async Task FormGivesTheAppsFields() {
			dynamic form = await Form("1");
			Assert.Equal("NUMBER", (string)form.properties.price.type);
		}

		[Fact]
		public async Task PostAddsARecordThatGetFinds() {
			KitResponse res = await Post("\"name\":{\"value\":\"posted\"},\"price\":{\"value\":\"7\"}");
			dynamic found = Assert.Single(await Get("name = \"posted\""));
			Assert.Equal(res.id, (string)found["$id"].value);
			Assert.Equal("7", (string)found.price.value);
		}

		[Fact]
		public async Task PutChangesTheNamedFields() {
			KitResponse posted = await Post("\"name\":{\"value\":\"before\"},\"price\":{\"value\":\"1\"}");
			KitResponse res = await Kintone.Put(Sub, "1", Auth, "", "", "", "", "", "", posted.id, "\"name\":{\"value\":\"after\"}", Domain);
			Assert.Equal("2", res.revision);
			dynamic found = (await Get("$id = " + posted.id))[0];
			Assert.Equal("after", (string)found.name.value);
			Assert.Equal("1", (string)found.price.value);
			Assert.Equal("GAIA_RE01", (await Kintone.Put(Sub, "1", Auth, "", "", "", "", "", "", "999999", "", Domain)).code);
		}

		[Fact]
		public async Task GetReadsEveryCursorPageInTheSortOrder() {
			// Prices 0 to 599 are stored directly. "price >= 50" keeps 550 of them, which is more
			// than the default cursor page of 100, so Get must read six pages. Prices compare as
			// numbers, so "desc" puts 599 first and 50 last.
			for (int i = 0; i < 600; i++) Stand.Store("1", JObject.Parse("{name:{value:'bulk'},price:{value:'" + i + "'}}"));
			var found = await Get("name = \"bulk\" and price >= 50", "price desc");
			Assert.Equal(550, found.Length);
			Assert.Equal("599", (string)found[0].price.value);
			Assert.Equal("50", (string)found[549].price.value);
		}

		[Fact]
		public async Task UserListsEveryPage() {
			for (int i = 0; i < 150; i++) Stand.Users.Add(new { id = "u" + i, code = "user" + i, name = "User " + i });
			var users = await Kintone.User(Sub, Auth, "", "", "", "", "", "", Domain);
			Assert.Equal(151, users.Count);
			Assert.Equal("user149", (string)((dynamic)users[150]).code);
		}

		[Fact]
		public async Task AWrongPasswordOrFieldIsRefused() {
			Assert.Null(await Form("1", Wrong));
			// Post gives back a KitResponse that carries the error code, whereas Form, Get and
			// User give null.
			Assert.Equal("CB_WA01", (await Post("\"name\":{\"value\":\"x\"}", Wrong)).code);
			Assert.Null(await Get("", "", Wrong));
			Assert.Null(await Kintone.User(Sub, Wrong, "", "", "", "", "", "", Domain));
			Assert.Equal("CB_VA01", (await Post("\"colour\":{\"value\":\"red\"}")).code);
			Assert.Null(await Form("2"));
		}

		[Fact]
		public async Task ProxyModesAndBasicReachTheServer() {
			Assert.NotNull(await Form("1", mode: "system"));
			Assert.NotNull(await Form("1", Auth, "YnU6YnA=", "manual", "18445", "pu"));
			Assert.Null(await Form("1", Auth, "", "manual", "18445", "pu"));
			await Assert.ThrowsAsync<HttpRequestException>(() => Form("1", Auth, "YnU6YnA=", "manual", "18445"));
		}
	}
}

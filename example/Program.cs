/*
 * Runs one kintone job named by the first argument through the static Kintone methods and prints
 * the result. Every job uses the fixed settings below. Arguments that are not given reach Kintone
 * as empty strings. A null result prints as "null", and a KitResponse prints through Print.
 */
using System;
using System.Threading.Tasks;
using ElraRel;

// Settings: the kintone stand-in (stubs/KintoneStub); change them for a real kintone.
const string subdomain = "demo", domain = "kintone.test", basic = "";
string auth = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("admin:secret"));
const string useproxy = "manual", proxyhost = "localhost", proxyport = "18443", proxyuser = "", proxypassword = "";

// A missing argument gives "", so "get 1" sends an empty query and an empty sort.
string Arg(int i) => args.Length > i ? args[i] : "";
switch (Arg(0)) {
	case "form":
		Console.WriteLine(await Kintone.Form(subdomain, Arg(1), auth, basic, useproxy, proxyhost, proxyport, proxyuser, proxypassword, domain) ?? "null");
		break;
	case "get":
		var records = await Kintone.Get(subdomain, Arg(1), Arg(2), Arg(3), auth, basic, useproxy, proxyhost, proxyport, proxyuser, proxypassword, domain);
		if (records == null) { Console.WriteLine("null"); break; }
		Console.WriteLine(records.Count + " records");
		foreach (var record in records) Console.WriteLine(record);
		break;
	case "post":
		Print(await Kintone.Post(subdomain, Arg(1), auth, basic, useproxy, proxyhost, proxyport, proxyuser, proxypassword, Arg(2), domain));
		break;
	case "put":
		Print(await Kintone.Put(subdomain, Arg(1), auth, basic, useproxy, proxyhost, proxyport, proxyuser, proxypassword, Arg(2), Arg(3), domain));
		break;
	case "users":
		var users = await Kintone.User(subdomain, auth, basic, useproxy, proxyhost, proxyport, proxyuser, proxypassword, domain);
		if (users == null) { Console.WriteLine("null"); break; }
		foreach (dynamic user in users) Console.WriteLine(user.code + "\t" + user.name);
		break;
	default:
		Console.WriteLine("commands: form APP | get APP [QUERY] [SORT] | post APP RECORD | put APP ID RECORD | users");
		break;
}

// The id and revision are printed even when the call failed, and then code and message carry the
// error.
static void Print(KitResponse res) => Console.WriteLine($"id={res.id} revision={res.revision} code={res.code} message={res.message}");

// Stand-in for the web services the app calls (Kii bundle download, AccuWeather, OpenWeatherMap, DarkSky): a local HTTP server.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

int port = 5080;
for (int i = 0; i + 1 < args.Length; i++) {
	if (args[i] == "--port") port = int.Parse(args[i + 1]);
}
var listener = new HttpListener();
listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
listener.Start();
Console.WriteLine("Web stand-in listening on http://127.0.0.1:" + port + "/");
while (true) {
	HttpListenerContext ctx = listener.GetContext();
	ThreadPool.QueueUserWorkItem(_ => Web.Handle(ctx));
}

class Status : Exception {
	public int Code;
	public Status(int code, string message) : base(message) { Code = code; }
}

class City {
	public string Key, CC, AreaId;
	public string[] Names;
	public double Lat, Lon, Offset;
	public City(string[] f) {
		Key = f[0]; Names = new[] { f[1], f[2], f[3] }; CC = f[4]; AreaId = f[5];
		Lat = double.Parse(f[6], CultureInfo.InvariantCulture); Lon = double.Parse(f[7], CultureInfo.InvariantCulture);
		Offset = double.Parse(f[8], CultureInfo.InvariantCulture);
	}
}

class Day {
	public double Min, Max;
	public int Cond, Prob;
}

static class Web {
	static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
	const CompareOptions Loose = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;
	static readonly JsonSerializerOptions Opts = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
	// Conditions: 0 sunny, 1 cloudy, 2 rain, 3 snow. Phrases en|es|zh.
	static readonly string[] Phrases = { "Sunny|Soleado|晴", "Cloudy|Nublado|多云", "Rain|Lluvia|雨", "Snow|Nieve|雪" };
	static readonly string[] Category = { "sunny", "cloudy", "rain", "snow" };
	static readonly string[] OwmMain = { "Clear", "Clouds", "Rain", "Snow" };
	static readonly string[] DarkIcon = { "clear-day", "cloudy", "rain", "snow" };
	static readonly City[] Cities = new[] {
		"1001|Madrid|Madrid|马德里|ES|MD|40.4168|-3.7038|1",
		"1002|Barcelona|Barcelona|巴塞罗那|ES|CT|41.3874|2.1686|1",
		"1003|Seville|Sevilla|塞维利亚|ES|AN|37.3891|-5.9845|1",
		"1004|New York|Nueva York|纽约|US|NY|40.7128|-74.0060|-5",
		"1005|Miami|Miami|迈阿密|US|FL|25.7617|-80.1918|-5",
		"1006|Los Angeles|Los Ángeles|洛杉矶|US|CA|34.0522|-118.2437|-8",
		"1007|Beijing|Pekín|北京|CN|BJ|39.9042|116.4074|8",
		"1008|Shanghai|Shanghái|上海|CN|SH|31.2304|121.4737|8",
		"1009|Mexico City|Ciudad de México|墨西哥城|MX|CMX|19.4326|-99.1332|-6",
		"1010|Guadalajara|Guadalajara|瓜达拉哈拉|MX|JAL|20.6597|-103.3496|-6",
		"1011|London|Londres|伦敦|GB|LND|51.5074|-0.1278|0",
		"1012|Paris|París|巴黎|FR|IDF|48.8566|2.3522|1",
		"1013|Rome|Roma|罗马|IT|62|41.9028|12.4964|1"
	}.Select(l => new City(l.Split('|'))).ToArray();

	public static void Handle(HttpListenerContext ctx) {
		int status = 200;
		string type = "application/json; charset=utf-8";
		byte[] body;
		string raw = ctx.Request.RawUrl;
		try {
			int qi = raw.IndexOf('?');
			string path = Uri.UnescapeDataString(qi < 0 ? raw : raw.Substring(0, qi));
			var q = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			if (qi >= 0) {
				foreach (string kv in raw.Substring(qi + 1).Split('&')) {
					int e = kv.IndexOf('=');
					if (e > 0) q[WebUtility.UrlDecode(kv.Substring(0, e))] = WebUtility.UrlDecode(kv.Substring(e + 1));
				}
			}
			string first = path.TrimStart('/').Split('/')[0];
			string host = first.ToLowerInvariant();
			string rest = path.Substring(Math.Min(path.Length, first.Length + 1));
			JsonNode json = null;
			body = null;
			// Any *.kiiapps.com host answers this bundle path with the same fixed one-line text.
			if (host.EndsWith(".kiiapps.com") && rest == "/api/x/YOUR_BUNDLE_OBJECT_ID") {
				type = "application/octet-stream";
				body = Encoding.UTF8.GetBytes("Assets/Scenes/Main.unity\n");
			}
			else if (host == "dataservice.accuweather.com") json = Accu(rest, q);
			else if (host == "api.openweathermap.org" && rest == "/data/2.5/forecast") json = Owm(q);
			else if (host == "api.darksky.net" && rest.StartsWith("/forecast/")) json = Dark(rest, q);
			else throw new Status(404, "Not found");
			if (json != null) body = Encoding.UTF8.GetBytes(json.ToJsonString(Opts));
		}
		catch (Exception ex) {
			status = ex is Status s ? s.Code : 500;
			body = Encoding.UTF8.GetBytes(new JsonObject { ["code"] = status, ["message"] = ex.Message }.ToJsonString(Opts));
		}
		Console.WriteLine(ctx.Request.HttpMethod + " " + raw + " -> " + status);
		try {
			ctx.Response.StatusCode = status;
			ctx.Response.ContentType = type;
			ctx.Response.ContentLength64 = body.Length;
			ctx.Response.OutputStream.Write(body, 0, body.Length);
			ctx.Response.Close();
		}
		catch (Exception) { }
	}

	static string Get(Dictionary<string, string> q, string key) {
		return q.TryGetValue(key, out string v) ? v : "";
	}

	static int Lang(string code) {
		code = code.ToLowerInvariant();
		return code.StartsWith("es") ? 1 : code.StartsWith("zh") ? 2 : 0;
	}

	static string Phrase(int cond, int lang) {
		return Phrases[cond].Split('|')[lang];
	}

	static bool TryD(string s, out double d) {
		return double.TryParse(s.Trim(), NumberStyles.Float, Inv, out d);
	}

	static double Dist(City c, double lat, double lon) {
		double dx = (c.Lon - lon) * Math.Cos(lat * Math.PI / 180), dy = c.Lat - lat;
		return Math.Sqrt(dx * dx + dy * dy);
	}

	static City Nearest(double lat, double lon) {
		return Cities.OrderBy(c => Dist(c, lat, lon)).First();
	}

	// The table city near a place (its weather station); none far from every one (open sea).
	static City Station(double lat, double lon) {
		City c = Nearest(lat, lon);
		return Dist(c, lat, lon) < 5 ? c : null;
	}

	// Hours from UTC: the nearby table city's, else by longitude.
	static double Offset(double lat, double lon) {
		City c = Station(lat, lon);
		return c != null ? c.Offset : Math.Round(lon / 15);
	}

	static DateTime LocalNow(double offset) {
		return DateTime.SpecifyKind(DateTime.UtcNow.AddHours(offset), DateTimeKind.Unspecified);
	}

	static DateTimeOffset At(DateTime local, double offset) {
		return new DateTimeOffset(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), TimeSpan.FromHours(offset));
	}

	// A stable pseudo-random number in [0,1) for a place, a day and a salt.
	static double H(double lat, double lon, DateTime d, int salt) {
		ulong x = (ulong)(Math.Round(lat * 100) + 100000) * 0x9E3779B97F4A7C15UL ^ (ulong)(Math.Round(lon * 100) + 100000) * 0xC2B2AE3D27D4EB4FUL
			^ (ulong)(d.Year * 1000 + d.DayOfYear) * 0x165667B19E3779F9UL ^ (ulong)salt * 0x27D4EB2F165667C5UL;
		x ^= x >> 31; x *= 0xBF58476D1CE4E5B9UL; x ^= x >> 29; x *= 0x94D049BB133111EBUL; x ^= x >> 32;
		return (x >> 11) / (double)(1UL << 53);
	}

	// The weather of a place on a local date, in Celsius: latitude and season set the mean, the hash the rest.
	static Day DayAt(double lat, double lon, DateTime date) {
		double mean = 32 - 0.4 * Math.Abs(lat) + 0.18 * lat * Math.Cos(2 * Math.PI * (date.DayOfYear - 196) / 365.25) + (H(lat, lon, date, 1) - 0.5) * 6;
		double amp = 3 + 3 * H(lat, lon, date, 2), h = H(lat, lon, date, 0);
		var d = new Day { Min = mean - amp, Max = mean + amp };
		d.Cond = h < 0.45 ? 0 : h < 0.72 ? 1 : d.Max < 3 ? 3 : 2;
		d.Prob = new[] { 0, 10, 60, 60 }[d.Cond] + (int)(H(lat, lon, date, 3) * (d.Cond == 0 ? 10 : d.Cond == 1 ? 30 : 40));
		return d;
	}

	static double TempAt(Day d, double hour) {
		return (d.Min + d.Max) / 2 + (d.Max - d.Min) / 2 * Math.Cos(2 * Math.PI * (hour - 15) / 24);
	}

	// unit: 0 Celsius, 1 Fahrenheit, 2 Kelvin.
	static double Unit(double c, int unit) {
		return Math.Round(unit == 0 ? c : unit == 1 ? c * 9 / 5 + 32 : c + 273.15, 1);
	}

	static JsonObject Location(City c, int lang) {
		return new JsonObject {
			["Key"] = c.Key, ["name"] = c.Names[lang], ["lat"] = c.Lat.ToString(Inv), ["lon"] = c.Lon.ToString(Inv),
			["Country"] = new JsonObject { ["ID"] = c.CC },
			["AdministrativeArea"] = new JsonObject { ["ID"] = c.AreaId },
			["GeoPosition"] = new JsonObject { ["Latitude"] = c.Lat, ["Longitude"] = c.Lon }
		};
	}

	static JsonObject AccuTemp(double c, bool metric) {
		return new JsonObject { ["Value"] = Unit(c, metric ? 0 : 1) };
	}

	static JsonNode Accu(string rest, Dictionary<string, string> q) {
		int lang = Lang(Get(q, "language"));
		bool metric = Get(q, "metric").Equals("true", StringComparison.OrdinalIgnoreCase);
		if (rest == "/locations/v1/cities/autocomplete") {
			string text = Get(q, "q").Trim();
			var list = new JsonArray();
			foreach (City c in Cities) {
				if (text.Length > 0 && c.Names.Any(n => Inv.CompareInfo.IsPrefix(n, text, Loose))) list.Add(Location(c, lang));
			}
			// Real AccuWeather autocomplete answers with a bare JSON array; this stub wraps the
			// matches in an object under RESULTS and only knows the table's names.
			return new JsonObject { ["RESULTS"] = list };
		}
		if (rest == "/locations/v1/cities/geoposition/search") {
			string[] ll = Get(q, "q").Split(',');
			if (ll.Length != 2 || !TryD(ll[0], out double lat) || !TryD(ll[1], out double lon)) throw new Status(400, "Invalid geoposition q");
			return Location(Nearest(lat, lon), lang);
		}
		string key = rest.Substring(rest.LastIndexOf('/') + 1);
		City city = Cities.FirstOrDefault(c => c.Key == key) ?? throw new Status(404, "Unknown location key " + key);
		if (rest == "/locations/v1/" + key) return Location(city, lang);
		DateTime now = LocalNow(city.Offset);
		if (rest != "/forecasts/v1/daily/1day/" + key) throw new Status(404, "Not found");
		Day d = DayAt(city.Lat, city.Lon, now.Date);
		return new JsonObject {
			["Headline"] = new JsonObject { ["Text"] = Phrase(d.Cond, lang), ["Category"] = Category[d.Cond] },
			["DailyForecasts"] = new JsonArray(new JsonObject {
				["Temperature"] = new JsonObject { ["Minimum"] = AccuTemp(d.Min, metric), ["Maximum"] = AccuTemp(d.Max, metric) },
				["Day"] = new JsonObject { ["IconPhrase"] = Phrase(d.Cond, lang), ["PrecipitationProbability"] = d.Prob }
			})
		};
	}

	static JsonNode Owm(Dictionary<string, string> q) {
		int lang = Lang(Get(q, "lang"));
		string units = Get(q, "units");
		int unit = units == "metric" ? 0 : units == "imperial" ? 1 : 2;
		if (!TryD(Get(q, "lat"), out double lat) || !TryD(Get(q, "lon"), out double lon)) throw new Status(400, "wrong latitude or longitude");
		double offset = Offset(lat, lon);
		DateTime utc = DateTime.UtcNow;
		DateTime start = utc.Date.AddHours(utc.Hour / 3 * 3 + 3);
		var list = new JsonArray();
		for (int i = 0; i < 40; i++) {
			DateTime t = start.AddHours(3 * i), local = t.AddHours(offset);
			Day d = DayAt(lat, lon, local.Date);
			list.Add(new JsonObject {
				["main"] = new JsonObject { ["temp"] = Unit(TempAt(d, local.Hour), unit), ["temp_min"] = Unit(d.Min, unit), ["temp_max"] = Unit(d.Max, unit) },
				["weather"] = new JsonArray(new JsonObject { ["main"] = OwmMain[d.Cond], ["description"] = Phrase(d.Cond, lang) }),
				["dt_txt"] = t.ToString("yyyy-MM-dd HH:mm:ss", Inv)
			});
		}
		return new JsonObject { ["list"] = list };
	}

	// /forecast/{key}/{lat},{lon}[,{unix time}]: the day holding that time, nothing for a future day.
	static JsonNode Dark(string rest, Dictionary<string, string> q) {
		string[] ll = rest.Split('/').Length == 4 ? rest.Split('/')[3].Split(',') : new string[0];
		if (ll.Length < 2 || !TryD(ll[0], out double lat) || !TryD(ll[1], out double lon)) throw new Status(400, "The given location is invalid.");
		double offset = Offset(lat, lon);
		DateTime day = LocalNow(offset);
		if (ll.Length > 2) {
			if (!long.TryParse(ll[2], out long ts)) throw new Status(400, "The given time is invalid.");
			day = DateTimeOffset.FromUnixTimeSeconds(ts).UtcDateTime.AddHours(offset);
		}
		day = day.Date;
		string units = Get(q, "units").ToLowerInvariant();
		// Dark Sky also took ca, uk2 and auto with Celsius temperatures; here anything but si
		// gives Fahrenheit.
		int unit = units == "si" ? 0 : 1;
		var data = new JsonArray();
		// Dark Sky's Time Machine also answered future times; this stub leaves data empty for any
		// local day after today.
		if (day <= LocalNow(offset).Date) {
			Day d = DayAt(lat, lon, day);
			var o = new JsonObject { ["time"] = At(day, offset).ToUnixTimeSeconds(), ["icon"] = DarkIcon[d.Cond] };
			// Far from every station (open sea) the day has no measured temperatures.
			if (Station(lat, lon) != null) { o["temperatureHigh"] = Unit(d.Max, unit); o["temperatureLow"] = Unit(d.Min, unit); }
			data.Add(o);
		}
		return new JsonObject { ["daily"] = new JsonObject { ["data"] = data } };
	}
}

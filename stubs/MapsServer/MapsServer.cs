/*
 * Stand-in for the Google Maps web services that GoogleMapsRequestApi calls (geocoding, nearby
 * search and place details) and for the businesses' websites, none of which can be reached here.
 * It answers from places.json (areas with a centre, businesses with their details) and serves the
 * websites from sites/, all on 127.0.0.1.
 * Start: mono MapsServer.exe [port, 8080] [results a page, 20] [requests a key may make, no limit]
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace MapsServer
{
    public class MapsServer : IDisposable
    {
        /// <summary>
        /// The address parts of a business in places.json and the type each has in the answers.
        /// </summary>
        private static readonly (string Field, string Type)[] AddressParts =
        {
            ("locality", "locality"), ("postal_town", "postal_town"), ("state", "administrative_area_level_1"),
            ("country", "country"), ("zip", "postal_code")
        };

        private readonly HttpListener listener = new HttpListener();
        private readonly string folder;
        private readonly JObject data;
        private readonly int pageSize;
        private readonly int quota;
        private readonly ConcurrentDictionary<string, int> requestsPerKey = new ConcurrentDictionary<string, int>();
        /// <summary>
        /// The results still to come for each next_page_token given out.
        /// </summary>
        private readonly ConcurrentDictionary<string, List<JObject>> nextPages = new ConcurrentDictionary<string, List<JObject>>();

        public string BaseUrl { get; }

        /// <param name="quota">Requests each key may make; 0 for no limit.</param>
        public MapsServer(int port, int pageSize = 20, int quota = 0)
        {
            folder = AppDomain.CurrentDomain.BaseDirectory;
            data = JObject.Parse(File.ReadAllText(Path.Combine(folder, "places.json")));
            this.pageSize = pageSize;
            this.quota = quota;
            BaseUrl = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(BaseUrl);
            listener.Start();
            Task.Run(Listen);
        }

        public static void Main(string[] args)
        {
            int Argument(int index, int otherwise) => args.Length > index ? int.Parse(args[index]) : otherwise;
            using (var server = new MapsServer(Argument(0, 8080), Argument(1, 20), Argument(2, 0)))
            {
                Console.WriteLine($"Maps web services at {server.BaseUrl}maps/api, websites at {server.BaseUrl}sites/");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        private async Task Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                var _ = Task.Run(() => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var path = context.Request.Url.AbsolutePath;
            var type = "application/json";
            string body;
            if (path.StartsWith("/maps/api/"))
            {
                body = Api(path.Substring("/maps/api/".Length), context.Request.QueryString).ToString();
            }
            else
            {
                var file = Path.Combine(folder, path.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
                if (path.EndsWith("/")) file = Path.Combine(file, "index.html");
                body = path.StartsWith("/sites/") && File.Exists(file) ? File.ReadAllText(file) : null;
                type = "text/html";
                if (body == null)
                {
                    context.Response.StatusCode = 404;
                    body = "Not found";
                }
            }
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.ContentType = type + "; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private JObject Api(string service, NameValueCollection query)
        {
            var key = query["key"];
            if (string.IsNullOrEmpty(key)) return Status("REQUEST_DENIED");
            if (quota > 0 && requestsPerKey.AddOrUpdate(key, 1, (k, n) => n + 1) > quota) return Status("OVER_QUERY_LIMIT");
            switch (service)
            {
                case "geocode/json":
                    return query["address"] == null ? Status("INVALID_REQUEST") : Geocode(query["address"]);
                case "place/nearbysearch/json":
                    if (query["pagetoken"] != null)
                        return nextPages.TryRemove(query["pagetoken"], out var rest) ? Page(rest) : Status("INVALID_REQUEST");
                    return query["location"] == null || query["radius"] == null
                        ? Status("INVALID_REQUEST")
                        : Nearby(query["location"], query["keyword"], double.Parse(query["radius"], CultureInfo.InvariantCulture));
                case "place/details/json":
                    return query["placeid"] == null ? Status("INVALID_REQUEST") : Details(query["placeid"]);
                default:
                    return Status("INVALID_REQUEST");
            }
        }

        private static JObject Status(string status) => new JObject { ["status"] = status };

        private static JObject Location(JToken item) => new JObject { ["lat"] = item["lat"], ["lng"] = item["lng"] };

        private JObject Geocode(string address)
        {
            // Only the first area whose name occurs anywhere in the address, case ignored, is
            // returned, with just its name and centre; the real Geocoding API parses the address,
            // and its results also carry address components, types and a place id.
            var area = data["areas"].FirstOrDefault(a => address.IndexOf((string)a["name"], StringComparison.OrdinalIgnoreCase) >= 0);
            if (area == null) return Status("ZERO_RESULTS");
            return new JObject
            {
                ["status"] = "OK",
                ["results"] = new JArray(new JObject { ["formatted_address"] = area["name"], ["geometry"] = new JObject { ["location"] = Location(area) } })
            };
        }

        /// <summary>
        /// The businesses within radius metres whose name or types contain the keyword, nearest first.
        /// </summary>
        private JObject Nearby(string location, string keyword, double radius)
        {
            var centre = location.Split(',').Select(c => double.Parse(c, CultureInfo.InvariantCulture)).ToArray();
            bool Matches(JToken place) => keyword == null
                || ((string)place["name"]).IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0
                || place["types"].Any(t => ((string)t).IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0);
            // Every match is returned, nearest first, over as many pages as needed; the real
            // nearby search ranks by prominence unless asked to rank by distance, and gives at
            // most 60 results.
            var found = data["places"]
                .Select(p => (Place: p, Distance: Distance(centre[0], centre[1], (double)p["lat"], (double)p["lng"])))
                .Where(p => p.Distance <= radius && Matches(p.Place))
                .OrderBy(p => p.Distance)
                .Select(p => new JObject { ["place_id"] = p.Place["id"], ["name"] = p.Place["name"], ["geometry"] = new JObject { ["location"] = Location(p.Place) } })
                .ToList();
            return found.Count == 0 ? Status("ZERO_RESULTS") : Page(found);
        }

        /// <summary>
        /// The first pageSize results, with a token for the rest when any remain.
        /// </summary>
        private JObject Page(List<JObject> results)
        {
            var answer = new JObject { ["status"] = "OK", ["results"] = new JArray(results.Take(pageSize)) };
            if (results.Count > pageSize)
            {
                // The token can be used at once and only once, as TryRemove drops it; Google's
                // tokens become valid only after a short delay.
                var token = Guid.NewGuid().ToString("N");
                nextPages[token] = results.Skip(pageSize).ToList();
                answer["next_page_token"] = token;
            }
            return answer;
        }

        private JObject Details(string id)
        {
            var place = data["places"].FirstOrDefault(p => (string)p["id"] == id);
            if (place == null) return Status("NOT_FOUND");
            var parts = AddressParts.Where(a => place[a.Field] != null).ToList();
            var result = new JObject
            {
                ["place_id"] = id,
                ["name"] = place["name"],
                ["formatted_address"] = string.Join(", ", new[] { place["street"], place["locality"] ?? place["postal_town"], place["zip"], place["country"] }.Select(p => (string)p)),
                ["formatted_phone_number"] = place["phone"],
                ["geometry"] = new JObject { ["location"] = Location(place) },
                ["types"] = place["types"],
                ["url"] = $"{BaseUrl}maps/place/{id}",
                ["address_components"] = new JArray(parts.Select(a => new JObject { ["long_name"] = place[a.Field], ["types"] = new JArray(a.Type, "political") }))
            };
            if (place["hours"] != null) result["opening_hours"] = new JObject { ["weekday_text"] = place["hours"] };
            if (place["site"] != null) result["website"] = $"{BaseUrl}sites/{place["site"]}/";
            return new JObject { ["status"] = "OK", ["result"] = result };
        }

        /// <summary>
        /// The great-circle distance in metres between two points given in degrees.
        /// </summary>
        private static double Distance(double lat1, double lng1, double lat2, double lng2)
        {
            double Radians(double degrees) => degrees * Math.PI / 180;
            var a = Math.Pow(Math.Sin(Radians(lat2 - lat1) / 2), 2)
                + Math.Cos(Radians(lat1)) * Math.Cos(Radians(lat2)) * Math.Pow(Math.Sin(Radians(lng2 - lng1) / 2), 2);
            return 2 * 6371000 * Math.Asin(Math.Sqrt(a));
        }

        public void Dispose() => listener.Close();
    }
}

/*
 * Looks up coordinates for an address, runs a keyword search around them through the maps places
 * web service, and exposes the results as an async sequence of GPage records. Each record is
 * filled in by a details request before it is yielded. GetEmail can then crawl the record's
 * website for an address. Every request goes through GetAndCheckApiError, which parses the JSON
 * and turns a non-OK status into GoogleApiException. All requests share one HttpClient, which is
 * rebuilt whenever the proxy handler reports a new proxy.
 */
using System;
using System.Collections.Generic;
using System.Collections.Async;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using GoogleParser.Helpers;
using GoogleParser.Models;
using Newtonsoft.Json;
using System.Text.RegularExpressions;
using System.Web;
using HtmlAgilityPack;

namespace GoogleParser.GApi
{
    public class GoogleMapsRequestApi : IGoogleMapsApi, IDisposable
    {
        /// <summary>
        /// Created here so that the first CreateHttpClient call has a client to dispose; it is
        /// replaced by a proxy-aware client before the constructor returns.
        /// </summary>
        private HttpClient client = new HttpClient();
        /// <summary>
        /// Static, so the single OVER_QUERY_LIMIT retry is tracked across all instances, not per
        /// instance.
        /// </summary>
        private static bool overQueryAlready = false;
        protected ProxyHandler ProxyHandler;

        public GoogleMapsRequestApi(ProxyHandler proxyHandler)
        {
            ProxyHandler = proxyHandler;
            // Every proxy change rebuilds the client, so requests made after the event use the new
            // proxy.
            proxyHandler.ProxyChanged += (e, a) => CreateHttpClient();
            CreateHttpClient();
        }

        protected void CreateHttpClient()
        {
            // The old client is disposed before it is replaced, so a request still running on it
            // may fail.
            client.Dispose();
            var httpClientHandler = new HttpClientHandler();
            httpClientHandler.Proxy = ProxyHandler.WebProxy;
            client = new HttpClient(httpClientHandler);
        }

        private static void ThrowIfApiError(dynamic response, string url = "")
        {
            // Only the exact status "OK" passes; any other status, including ZERO_RESULTS, becomes
            // an exception for the caller to filter.
            if (response.status == "OK") return;
            throw new GoogleApiException((string)response.status, url);
        }

        private async Task<dynamic> GetAndCheckApiError(string url, CancellationToken cancellationToken = default)
        {
            // The body is parsed before the status is checked, so a response that is not JSON
            // fails here rather than as an API error.
            dynamic response = JsonConvert.DeserializeObject(await GetStringAsync(url, cancellationToken));
            try
            {
                ThrowIfApiError(response, url);
            }
            catch (GoogleApiException ex) when (ex.ErrorMessage == "OVER_QUERY_LIMIT" && !overQueryAlready)
            {
                // One retry after two seconds: if the retried call also hits the limit, the flag
                // is still set, so the exception propagates. The flag stays set until some later
                // call succeeds.
                overQueryAlready = true;
                await Task.Delay(2000, cancellationToken);
                return await GetAndCheckApiError(url, cancellationToken);
            }

            // Reached only after a status of OK, so any successful call clears the retry flag.
            overQueryAlready = false;
            return response;
        }

        private async Task<string> GetStringAsync(string url, CancellationToken? canceltoken = null)
        {
            HttpResponseMessage response;
            if (canceltoken == null)
            {
                response = await client.GetAsync(url);
            }
            else
            {
                response = await client.GetAsync(url, canceltoken.Value);
            }
            // The body is read whatever the HTTP status code; errors are detected only through the
            // JSON status field.
            return await response.Content.ReadAsStringAsync();
        }

        public IAsyncEnumerable<GPage> SearchPages(string query, string address, string token, int count = 100, double distance = 0)
        {
            // A distance of 0 means no distance was given, so 50000 is sent as the radius.
            if (distance == 0) distance = 50000;
            // Invariant culture keeps the decimal point as a dot in the query string, for example
            // 1500.5 rather than 1500,5.
            var radius = distance.ToString(CultureInfo.InvariantCulture);
            var keyword = HttpUtility.UrlEncode(query);
            (double, double) coords = default;

            // Reads the captured coords, so it must only run after the geocoding step below has
            // assigned them.
            async Task<dynamic> SearchNearby(CancellationToken cancellationToken)
            {
                return await GetAndCheckApiError(Util.Invariant($"{Properties.Settings.Default.MapsApiUrl}/place/nearbysearch/json?location={coords.Item1},{coords.Item2}&keyword={keyword}&radius={radius}&key={token}"), cancellationToken);
            }

            // A follow-up page needs only the page token and key; the location and keyword are
            // carried by the token.
            async Task<dynamic> SearchNextPage(string pagetoken, CancellationToken cancellationToken)
            {
                return await GetAndCheckApiError(Util.Invariant($"{Properties.Settings.Default.MapsApiUrl}/place/nearbysearch/json?pagetoken={pagetoken}&key={token}"), cancellationToken);
            }

            return new AsyncEnumerable<GPage>(async @yield =>
            {
                IEnumerable<dynamic> results = null;
                string pagetoken = null;

                // Fetches the first page when withParams is true and otherwise the page named by
                // pagetoken. It stores the results and the next token in the enclosing variables
                // that drive the loop below.
                async Task LoadPage(bool withParams)
                {
                    try
                    {
                        var response = withParams
                            ? await SearchNearby(@yield.CancellationToken)
                            : await SearchNextPage(pagetoken, @yield.CancellationToken);

                        results = (IEnumerable<dynamic>)response.results;
                        pagetoken = (string)response.next_page_token;
                    }
                    catch (GoogleApiException ex) when (ex.ErrorMessage == "ZERO_RESULTS")
                    {
                        // When the first search has no results, results stays null, so the loop
                        // below yields nothing.
                        pagetoken = null;
                    }
                }

                try
                {
                    coords = await GetPlace(address, token, @yield.CancellationToken);
                }
                catch (GoogleApiException ex) when (ex.ErrorMessage == "ZERO_RESULTS")
                {
                    // An address that geocodes to nothing ends the sequence empty instead of
                    // throwing.
                    return;
                }

                await LoadPage(true);
                while (results != null)
                {
                    foreach (var data in results)
                    {
                        @yield.CancellationToken.ThrowIfCancellationRequested();
                        // At most count places are yielded, so no details are requested beyond them.
                        if (count-- == 0) return;
                        var gpage = new GPage
                        {
                            Id = data.place_id,
                            Category = query,
                            Location = address
                        };
                        // Each place gets its own details request before it is yielded, so a
                        // consumer receives filled records one at a time, at the cost of one extra
                        // request per result.
                        await @yield.ReturnAsync(await UpdateGPage(gpage, token, @yield.CancellationToken));
                    }

                    // Without a next page token, results is cleared so the while loop ends after
                    // the current page.
                    if (pagetoken != null)
                    {
                        @yield.CancellationToken.ThrowIfCancellationRequested();
                        await LoadPage(false);
                    }
                    else
                    {
                        results = null;
                    }
                }
            });
        }

        private async Task<(double, double)> GetPlace(string address, string gtoken, CancellationToken cancellationToken = default)
        {
            var encodedAddress = HttpUtility.UrlEncode(address);
            var response = await GetAndCheckApiError($"{Properties.Settings.Default.MapsApiUrl}/geocode/json?sensor=false&address={encodedAddress}&key={gtoken}",cancellationToken);
            // Only the first geocoding match is used; with status OK the results array is expected
            // to be non-empty.
            return ((double)response.results[0].geometry.location.lat, (double)response.results[0].geometry.location.lng);
        }

        public async Task<GPage> UpdateGPage(GPage page, string token, CancellationToken cancellationToken = default)
        {
            // language=en asks for the details text in English.
            var response = await GetAndCheckApiError($"{Properties.Settings.Default.MapsApiUrl}/place/details/json?placeid={page.Id}&language=en&key={token}", cancellationToken);

            var result = response.result;

            page.Address = (string)result.formatted_address;
            page.Phone = (string)result.formatted_phone_number;
            page.Latitude = result.geometry?.location?.lat;
            page.Longitude = result.geometry?.location?.lng;
            page.BusinessName = (string)result.name;
            // Weekday opening-hours lines are copied into an array only when the response has
            // them; otherwise Opening is null.
            page.Opening = result.opening_hours?.weekday_text != null ? ((IEnumerable<string>)Extensions.CastToEnumerable<string>(result.opening_hours.weekday_text)).ToArray() : null;
            page.Website = (string)result.website;
            page.MapLink = (string)result.url;
            page.Address = result.formatted_address;
            page.Group = string.Join(", ", ((IEnumerable<dynamic>)result.types).Select(c => (string)c));
            // Each address part is taken from the first component whose types list contains the
            // given tag; for example, a component with types ["locality","political"] supplies
            // City.
            page.Country = (string)((IEnumerable<dynamic>)result.address_components)
                .FirstOrDefault(t => ((IEnumerable<string>)Extensions.CastToEnumerable<string>(t.types)).Contains("country"))?.long_name;

            page.State = (string)((IEnumerable<dynamic>)result.address_components)
                .FirstOrDefault(t => ((IEnumerable<string>)Extensions.CastToEnumerable<string>(t.types)).Contains("administrative_area_level_1"))?.long_name;
            page.City = (string)((IEnumerable<dynamic>)result.address_components)
                .FirstOrDefault(t => ((IEnumerable<string>)Extensions.CastToEnumerable<string>(t.types)).Contains("locality"))?.long_name;
            // When there is no locality component, postal_town is used as the city.
            if (page.City == null)
                page.City = (string)((IEnumerable<dynamic>)result.address_components)
                    .FirstOrDefault(t => ((IEnumerable<string>)Extensions.CastToEnumerable<string>(t.types)).Contains("postal_town"))?.long_name;
            page.Zip = (string)((IEnumerable<dynamic>)result.address_components)
                .FirstOrDefault(t => ((IEnumerable<string>)Extensions.CastToEnumerable<string>(t.types)).Contains("postal_code"))?.long_name;

            return page;
        }

        public async Task<GPage> GetEmail(GPage page, string token, int secondstomail, CancellationToken ctoken)
        {
            // page.Website must be an absolute URL; the Uri constructor throws otherwise.
            var mainurl = new Uri(page.Website);
            // Visited pages are tracked by path alone, so the start page is never queued again.
            var alreadycheckedurls = new HashSet<string>() { mainurl.AbsolutePath };

            bool CheckEmail(string html)
            {
                var email = Regex.Match(html, @"([a-zA-Z0-9._-]+@[a-zA-Z0-9._-]+\.[a-zA-Z0-9_-]+)");
                if (email.Groups.Count > 1)
                {
                    // page.Mail gets the first address-like text in the raw HTML, which includes
                    // markup and scripts, not just visible text.
                    page.Mail = email.Groups[1].Value;
                    return true;
                }

                return false;
            }

            async Task<(bool, List<Uri>)> CheckPage(Uri nexturl, CancellationToken canceltoken)
            {
                var html = await GetStringAsync(nexturl.AbsoluteUri, canceltoken);
                if (CheckEmail(html)) return (true, null);

                var doc = new HtmlDocument();
                doc.LoadHtml(html);
                var urls = new List<Uri>();
                foreach (var node in doc.DocumentNode.SelectNodes("//a[@href]") ?? Enumerable.Empty<HtmlNode>())
                {
                    var link = new Uri(new Uri(mainurl, node.Attributes["href"].Value).GetLeftPart(UriPartial.Path));

                    // Only links on the same host as the website are followed, so the crawl stays
                    // on the business's own site.
                    if (link.Host == mainurl.Host && !alreadycheckedurls.Contains(link.AbsolutePath))
                    {
                        urls.Add(link);
                        alreadycheckedurls.Add(link.AbsolutePath);
                    }
                }

                return (false, urls);

            }

            // Fetches the queued pages in order, adding newly found links to the end of the list,
            // so pages nearer the start page are fetched first.
            async Task Crawl(CancellationToken canceltoken)
            {
                var newurls = new List<Uri>() { mainurl };
                while (true)
                {
                    for (var i = 0; i < newurls.Count; i++)
                    {
                        canceltoken.ThrowIfCancellationRequested();
                        var (found, links) = await CheckPage(newurls[i], canceltoken);
                        if (found) return;
                        newurls.AddRange(links);
                    }
                }
            }
            try
            {
                // The linked token cancels on whichever comes first: the caller's token or the
                // secondstomail timeout.
                using (var timeoutTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(secondstomail)))
                using (var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(timeoutTokenSource.Token,ctoken))
                    await Crawl(cancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {

            }

            // Reached both when an address was found and when the time ran out or the caller
            // cancelled. In the last two cases Mail keeps its previous value.
            return page;
        }

        public void Dispose()
        {
            client?.Dispose();
        }
    }
}

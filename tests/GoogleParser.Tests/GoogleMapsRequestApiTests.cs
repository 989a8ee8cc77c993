/*
 * Searching and the e-mail lookup through GoogleMapsRequestApi as MainWindowViewModel joins it, against
 * the maps stand-in (stubs/MapsServer) hosted in this run on a free port, three results a page.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using GoogleParser.GApi;
using GoogleParser.Models;
using GoogleParser.Properties;
using Xunit;

namespace GoogleParser.Tests
{
    public class GoogleMapsRequestApiTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own server on its own
        /// port, closed by Dispose.
        /// </summary>
        private readonly MapsServer.MapsServer server = Serve(quota: 0);

        private static MapsServer.MapsServer Serve(int quota)
        {
            // Binding port 0 makes the system pick a free port, which is read and then released
            // for the server to take.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            // Three results a page, so four matches need a request with the next-page token.
            var server = new MapsServer.MapsServer(port, 3, quota);
            // Settings.Default is shared, so the last server made gets the requests, as the
            // limited server in the quota test does.
            Settings.Default.MapsApiUrl = server.BaseUrl + "maps/api";
            return server;
        }

        private static async Task<List<GPage>> Search(string keyword, string address)
        {
            var pages = new List<GPage>();
            // The action only collects each page, so the list holds the pages in the order the
            // search hands them out.
            await new GoogleMapsRequestApi(new ProxyHandler()).SearchPages(keyword, address, "key")
                .ForEachAsync(p => { pages.Add(p); return Task.CompletedTask; }, CancellationToken.None);
            return pages;
        }

        private static Task<GPage> GetEmail(string website, int seconds)
            => new GoogleMapsRequestApi(new ProxyHandler()).GetEmail(new GPage { Website = website }, "key", seconds, CancellationToken.None);

        [Fact]
        public async Task SearchPagesGivesEveryMatchingBusinessOverTwoPagesFilledByItsDetails()
        {
            // Four cafes match near Ashford: three come on the first page and the fourth after the
            // next-page token.
            var pages = await Search("cafe", "High Street, Ashford");

            Assert.Equal(new[] { "ash-coffee-bean", "ash-station-tea", "ash-corner-cafe", "ash-mill-house" }, pages.Select(p => p.Id));
            Assert.All(pages, p => Assert.Equal(("cafe", "High Street, Ashford"), (p.Category, p.Location)));
            var bean = pages[0];
            Assert.Equal(("The Coffee Bean", "14 High Street, Ashford, TN24 8SU, United Kingdom", "01233 500101"), (bean.BusinessName, bean.Address, bean.Phone));
            // No locality: the postal town is the city.
            Assert.Equal(("Ashford", "England", "TN24 8SU", "United Kingdom"), (bean.City, bean.State, bean.Zip, bean.Country));
            Assert.Equal((51.1472, 0.8736), (bean.Latitude.Value, bean.Longitude.Value));
            Assert.Equal((server.BaseUrl + "sites/coffeebean/", server.BaseUrl + "maps/place/ash-coffee-bean", "cafe, food"), (bean.Website, bean.MapLink, bean.Group));
            Assert.Equal(new[] { "Monday: 7:00 AM – 6:00 PM", "Tuesday: 7:00 AM – 6:00 PM" }, bean.Opening);
            // A locality comes before the postal town; no hours leave Opening empty.
            Assert.Equal("Kennington", pages[3].City);
            Assert.Null(pages[3].Opening);
        }

        [Fact]
        public async Task SearchPagesIsEmptyForAnAddressThatGeocodesToNothingOrAKeywordNothingMatches()
        {
            // Atlantis names no area, so geocoding gives ZERO_RESULTS; no Ashford business has zoo
            // in its name or types.
            Assert.Empty(await Search("cafe", "Atlantis"));
            Assert.Empty(await Search("zoo", "Ashford"));
        }

        [Fact]
        public async Task GetEmailFindsTheAddressOnAPageLinkedFromTheHomePage()
        {
            // Ten seconds bounds the lookup; the address sits on a page linked from the home page.
            Assert.Equal("hello@coffeebean.example", (await GetEmail(server.BaseUrl + "sites/coffeebean/", 10)).Mail);
        }

        [Fact]
        public async Task GetEmailLeavesMailNullOnASiteWithoutOneOnceTheSecondsHavePassed()
        {
            var watch = Stopwatch.StartNew();
            Assert.Null((await GetEmail(server.BaseUrl + "sites/cornercafe/", 1)).Mail);
            // At least the one second allowed must pass, with two more as slack for the requests.
            Assert.InRange(watch.Elapsed.TotalSeconds, 1, 3);
        }

        [Fact]
        public async Task AKeyOverItsQuotaIsRetriedOnceThenFailsWithTheRequestUrl()
        {
            // One request a key: the geocoding passes, the search is over the quota.
            using (var limited = Serve(quota: 1))
            {
                var watch = Stopwatch.StartNew();
                var error = await Assert.ThrowsAsync<GoogleApiException>(() => Search("cafe", "Ashford"));

                Assert.Equal("OVER_QUERY_LIMIT", error.ErrorMessage);
                // The error carries the refused request's address, built on the limited server's
                // base.
                Assert.StartsWith(limited.BaseUrl + "maps/api/place/nearbysearch/json?location=", error.Url);
                // The retry waits two seconds; a second retry would take two more.
                Assert.InRange(watch.Elapsed.TotalSeconds, 2, 3.9);
            }
        }

        /// <summary>
        /// The limited server is closed by its using block; only the default one is closed here.
        /// </summary>
        public void Dispose() => server.Dispose();
    }
}

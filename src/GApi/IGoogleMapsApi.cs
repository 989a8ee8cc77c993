/*
 * Declares the maps operations: streaming search results as GPage items for a query near an
 * address, refreshing a page's details, and finding an e-mail on a page's website, the last two
 * cancellable.
 */
using System.Collections.Async;
using System.Threading;
using System.Threading.Tasks;
using GoogleParser.Models;

namespace GoogleParser.GApi
{
	//Api for working with GoogleMaps (searching data and pages on maps, parsing pages)
	internal interface IGoogleMapsApi
	{
		IAsyncEnumerable<GPage> SearchPages(string query, string address, string token, int count = 100, double distance = 0);

		//Searching email by every website
		Task<GPage> GetEmail(GPage page, string token, int secondstomail, CancellationToken ctoken);
		Task<GPage> UpdateGPage(GPage page, string token, CancellationToken cancellationToken = default);
	}
}

/*
 * Holds a list of proxies and the index of the selected one, and turns that entry into the
 * WebProxy that requests use. SetProxies starts at entry 0, or disables proxying when the list is
 * null or empty. NextProxy steps around the list. Every change, including disabling, raises
 * ProxyChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using GoogleParser.Models;

namespace GoogleParser.GApi
{
	public class ProxyHandler
	{
		public bool IsProxySetted => Proxies != null && Proxies.Count != 0;
		public List<Proxy> Proxies { get; set; }
		public int CurrentProxyNumber { get; private set; }

		/// <summary>
		/// Null when proxying is disabled (index -1) or when the index no longer fits the list.
		/// </summary>
		public Proxy CurrentProxy
			=> Proxies == null || CurrentProxyNumber < 0 || Proxies.Count <= CurrentProxyNumber ? null : Proxies[CurrentProxyNumber];

		public WebProxy WebProxy { get; private set; }


		public event EventHandler ProxyChanged;


		public ProxyHandler()
		{
		}

		public void SetProxies(List<Proxy> proxies)
		{
			if (proxies == null || proxies.Count == 0)
			{
				DisableProxies();
				return;
			}
			Proxies = proxies;

			SetProxy(0);
		}

		public void NextProxy()
		{
			if (!IsProxySetted)
				throw new InvalidOperationException("Proxies not setted");

			CurrentProxyNumber++;
			// Wraps around: with 3 proxies, index 2 steps to 3 and is then reset to 0.
			if (CurrentProxyNumber == Proxies.Count)
				CurrentProxyNumber = 0;

			SetProxy(CurrentProxyNumber);
		}

		public void SetProxy(int num)
		{
			if (!IsProxySetted)
				throw new InvalidOperationException("Proxies not setted");

			if (num >= Proxies.Count)
				throw new ArgumentOutOfRangeException("Proxy num large then proxies count.");
			CurrentProxyNumber = num;
			SetProxy(Proxies[num]);
		}

		protected void SetProxy(Proxy proxy)
		{
			if (proxy != null)
			{
				WebProxy = new WebProxy();

				WebProxy.Address = new UriBuilder(proxy.Host) { Port = proxy.Port }.Uri;

				WebProxy.BypassProxyOnLocal = false;

				// Default credentials apply only when the proxy needs no login; otherwise the
				// username and password are set just below.
				WebProxy.UseDefaultCredentials = !proxy.IsAuthenticationNeeded;

				if (proxy.IsAuthenticationNeeded)
					WebProxy.Credentials = new NetworkCredential(proxy.Username, proxy.Password);
			}
			else
			{
				WebProxy = null;
			}

			ProxyChanged?.Invoke(this, EventArgs.Empty);
		}

		public void DisableProxies()
		{
			Proxies = null;
			DisableProxy();
		}

		public void DisableProxy()
		{
			CurrentProxyNumber = -1;
			SetProxy(null);
		}
	}
}

/*
 * ProxyHandler's rules: which entry is chosen, how it steps and wraps, what it refuses, and that
 * every change is announced so that the request API rebuilds its client.
 */
using System;
using System.Collections.Generic;
using GoogleParser.GApi;
using GoogleParser.Models;
using Xunit;

namespace GoogleParser.Tests
{
    public class ProxyHandlerTests
    {
        /// <summary>
        /// Builds a new list on each call, so no test sees another's edits; the first entry has no
        /// login and the second has one, which covers both credential modes.
        /// </summary>
        private static List<Proxy> TwoProxies() => new List<Proxy>
        {
            new Proxy { Host = "http://first.example", Port = 8080 },
            new Proxy { Host = "http://second.example", Port = 3128, IsAuthenticationNeeded = true, Username = "user", Password = "secret" }
        };

        [Fact]
        public void SetProxiesPicksTheFirstEntryAndRaisesProxyChanged()
        {
            var handler = new ProxyHandler();
            var changes = 0;
            // The handler is subscribed before SetProxies, so the count of one shows that loading
            // the list and selecting entry 0 raise a single change.
            handler.ProxyChanged += (s, e) => changes++;

            handler.SetProxies(TwoProxies());

            Assert.Equal(1, changes);
            Assert.Equal(0, handler.CurrentProxyNumber);
            Assert.Equal(new Uri("http://first.example:8080"), handler.WebProxy.Address);
            // The first entry needs no authentication, so the web proxy falls back to default
            // credentials rather than a username and password.
            Assert.True(handler.WebProxy.UseDefaultCredentials);

            // A host typed without a scheme, as the settings window takes it, is an HTTP proxy.
            handler.SetProxies(new List<Proxy> { new Proxy { Host = "127.0.0.1", Port = 3128 } });
            Assert.Equal(new Uri("http://127.0.0.1:3128"), handler.WebProxy.Address);
        }

        [Fact]
        public void NextProxyStepsToTheNextEntryWithItsLoginAndWrapsToTheFirst()
        {
            var handler = new ProxyHandler();
            handler.SetProxies(TwoProxies());

            handler.NextProxy();
            Assert.Equal(1, handler.CurrentProxyNumber);
            Assert.False(handler.WebProxy.UseDefaultCredentials);
            // The second entry needs authentication, so its stored password must come back from
            // the credentials for the proxy address.
            Assert.Equal("secret", handler.WebProxy.Credentials.GetCredential(handler.WebProxy.Address, "Basic").Password);

            handler.NextProxy();
            // With two entries, stepping from index 1 wraps back to index 0 rather than running
            // past the end.
            Assert.Equal(0, handler.CurrentProxyNumber);
        }

        [Fact]
        public void SetProxyPastTheEndAndNextProxyWithoutProxiesThrow()
        {
            var handler = new ProxyHandler();
            // A fresh handler has no list yet, so stepping is refused as an invalid operation.
            Assert.Throws<InvalidOperationException>(() => handler.NextProxy());

            handler.SetProxies(TwoProxies());
            // Index 2 equals the count of two entries, one past the last valid index.
            Assert.Throws<ArgumentOutOfRangeException>(() => handler.SetProxy(2));
        }

        [Fact]
        public void DisableProxiesLeavesNoWebProxyAndRaisesProxyChanged()
        {
            var handler = new ProxyHandler();
            handler.SetProxies(TwoProxies());
            var changes = 0;
            // Subscribing after SetProxies keeps that call's change out of the count, so only
            // DisableProxies is counted.
            handler.ProxyChanged += (s, e) => changes++;

            handler.DisableProxies();

            Assert.Equal(1, changes);
            Assert.Null(handler.WebProxy);
            Assert.Null(handler.CurrentProxy);
            Assert.False(handler.IsProxySetted);
        }
    }
}

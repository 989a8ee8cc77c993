/*
 * Small helpers: formatting an interpolated string with the invariant culture, and the machine id
 * that the licence is bound to.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;

namespace GoogleParser.Helpers
{
    public static class Util
    {
        public static string Invariant(FormattableString formattable) => formattable.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// The physical address of the first working network interface that is not loopback.
        /// </summary>
        public static string FetchMacId() => NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(n => n.GetPhysicalAddress().ToString())
            .FirstOrDefault();
    }
}

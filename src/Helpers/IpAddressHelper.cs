/*
 * Converts IPv4 addresses between dotted text and unsigned 32-bit values held in a long, and
 * orders lists of address strings. StringToInteger checks that its input is IPv4 before handing it
 * to ToInteger, logs any failure and yields 0. SortIps puts parseable addresses first in byte
 * order, then the unparseable strings sorted as text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace DrateZa.Helpers
{
    /// <summary>
    /// A class to handle all the IP address-related methods
    /// </summary>
    public static class IpAddressHelper
    {
        public static long ToInteger(IPAddress ipAddress)
        {
            byte[] bytes = ipAddress.GetAddressBytes();
            return (uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]);
        }

        public static long StringToInteger(String ipAddress)
        {
            try
            {
                // Only an IPv4 address fits the four bytes that ToInteger reads; any other gives 0.
                return IPAddress.TryParse(ipAddress, out var ip) && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? ToInteger(ip) : 0; 
            }
            catch (Exception e)
            {
                Log.log.Error("Error when parsing IP address " + ipAddress + ". " + e.Message);
                Log.log.Error(e.ToString());
                return 0;
            }
        }

        public static String IntegerToString(long ipAddress)
        {
            // Parse reads a lone decimal number as the whole 32-bit value, so 3232235777 comes
            // back as 192.168.1.1.
            return IPAddress.Parse(ipAddress.ToString()).ToString();
        }

        public static List<string> SortIps(List<string> ipsToSort)
        {
            try
            {
                var validIps = new List<string>();
                var invalidIps = new List<string>();
                foreach (var ip in ipsToSort)
                {
                    if (IPAddress.TryParse(ip, out var ipAdd))
                        validIps.Add(ip);
                    else
                        invalidIps.Add(ip);
                }

                // Only the first four address bytes set the order, so IPv6 addresses that share
                // those bytes keep their input order, since OrderBy is stable.
                var sortedValidIpStrList = validIps.Select(ip => new { ip, addressBytes = IPAddress.Parse(ip).GetAddressBytes() })
                    .OrderBy(a => a.addressBytes[0]).ThenBy(a => a.addressBytes[1]).ThenBy(a => a.addressBytes[2])
                    .ThenBy(a => a.addressBytes[3]).Select(a => a.ip).ToList();
                var sortedInvalidIpStrList = invalidIps.OrderBy(ip => ip).ToList();

                // A null list throws in the loop above and ends in the catch below, which returns
                // null.
                return sortedValidIpStrList.Concat(sortedInvalidIpStrList).ToList();
            }
            catch (Exception ex)
            {
                Log.log.Error(ex.Message);
                Log.log.Error(ex.ToString());
                return null;
            }
        }
    }
}

/*
 * Holds a range of addresses as two integers from NetworkHelper.ConvertToInt and checks whether a
 * given address lies between them; the string constructor parses both ends with IPAddress.Parse
 * first.
 */
using System.Net;

namespace Entities.Connection
{
    public class IPAddressRange
    {
        private readonly int _startAddressInt;
        private readonly int _endAddressInt;

        public IPAddressRange(IPAddress start, IPAddress end)
        {
            _startAddressInt = NetworkHelper.ConvertToInt(start);
            _endAddressInt = NetworkHelper.ConvertToInt(end);
        }

        public IPAddressRange(string start, string end)
            : this(IPAddress.Parse(start), IPAddress.Parse(end)) { }

        public bool Contains(IPAddress ipAddress)
        {
            var addressInt = NetworkHelper.ConvertToInt(ipAddress);
            // Both ends are included, so the start or end address itself counts as contained; if
            // the start value is above the end value, every check returns false.
            return addressInt >= _startAddressInt && addressInt <= _endAddressInt;
        }
    }
}

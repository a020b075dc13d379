/*
 * Reports whether the text parses as an IP address; IPv6 text also passes.
 */
using System.Net;

namespace zplconverter.Utils
{
    class IP
    {
        public static bool IsValid(string strIP)
        {
            if(IPAddress.TryParse(strIP, out IPAddress _check))
            {
                return true;
            }
            return false;
        }
    }
}

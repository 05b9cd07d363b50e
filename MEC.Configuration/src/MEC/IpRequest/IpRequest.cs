using System.Net.Sockets;
using System.Security.Cryptography;

namespace MEC.IpRequest
{
    /// <summary>
    /// Values 0 to 5 match the standard DNS response codes.
    /// </summary>
    public enum ReturnCode
    {
        Success = 0,
        NoError = 0,
        FormatError = 1, //Or in DNS Server implementation -> Unable to find in table 
        ServerFailure = 2,
        NameError = 3,
        NotImplemented = 4,
        Refused = 5,
        Other = 6,
    }
    
    /// <summary>
    /// Numbers are DNS record type codes; value 1 is the code for an A record.
    /// </summary>
    public enum DnsType
    {
        None = 0,
        ANAME = 0x0001,
        NS = 0x0002,
        SOA = 0x0006,
        MX = 0x000F,
    }

    public enum DnsClass
    {
        None = 0,
        IN = 0x0001,
        CS = 0x0002,
        CH = 0x0003,
        HS = 0x0004,
    }
}

/*
 * DNS response codes; 0 to 10 fit a four-bit field, while 16 to 21 exceed its maximum of 15.
 */
namespace Communication.Interfaces.DNS.Query
{
    public enum ResponseCode
    {
        NoError = 0,
        FormatError = 1,
        ServerFailure = 2,
        NameError = 3,
        NotImplemented = 4,
        Refused = 5,
        YXDomain = 6,
        YXRRSet = 7,
        NXRRSet = 8,
        NotAuth = 9,
        NotZone = 10,
        /// <summary>
        /// One member carries two meanings because both share the value 16.
        /// </summary>
        BADVERS_BADSIG = 16,
        BADKEY = 17,
        BADTIME = 18,
        BADMODE = 19,
        BADNAME = 20,
        BADALG = 21,
    }
}

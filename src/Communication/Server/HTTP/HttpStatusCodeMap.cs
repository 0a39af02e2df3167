/*
 * Maps numeric HTTP status codes to the status line text used in responses, such as "404 Not
 * Found". The table is filled once in the static constructor. Codes missing from it get a generic
 * text.
 */
using System.Collections.Generic;

namespace Communication.Server.HTTP
{
    class HttpStatusCodeMap
    {
        // can add any standard HTTP status code here.

        static Dictionary<int, string> _statuscodemap = new Dictionary<int, string>();

        static HttpStatusCodeMap()
        {
            _statuscodemap[200] = "200 OK";
            _statuscodemap[201] = "201 Created";
            _statuscodemap[204] = "204 No Content";
            _statuscodemap[207] = "207 Multi-Status";
            _statuscodemap[302] = "302 Found";
            _statuscodemap[304] = "304 Not Modified";
            _statuscodemap[400] = "400 Bad Request";
            _statuscodemap[401] = "401 Unauthorized";
            _statuscodemap[403] = "403 Not Allowed";
            _statuscodemap[404] = "404 Not Found";
            _statuscodemap[405] = "405 Method Not Allowed";
            _statuscodemap[409] = "409 Conflict";
            _statuscodemap[412] = "412 Destination Exists";
            _statuscodemap[415] = "415 Unsupported media type";
            _statuscodemap[423] = "423 Resource Locked";
            _statuscodemap[500] = "500 Server Error";
            _statuscodemap[501] = "501 Not Implemented";
            _statuscodemap[503] = "503 Service Unavailble";
        }

        /// <summary>
        /// Unknown codes are formatted with at least three digits followed by "Server Error". For
        /// example, 418 gives "418 Server Error" and 5 gives "005 Server Error".
        /// </summary>
        public static string TranslateStatus( int status )
        {
            string value;

            if(!_statuscodemap.TryGetValue(status, out value))
                value = $"{status:000} Server Error";

            return value;
        }
    }
}

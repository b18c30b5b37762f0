/*
 * Sends the request and blocks until the response arrives, then casts it to HttpWebResponse for
 * the response helpers.
 */
using System.Net;

namespace System.Net
{
    public static class HttpWebRequestExtensions
    {
        public static HttpWebResponse Send(this HttpWebRequest httpWebRequest)
        {
            return (HttpWebResponse)httpWebRequest.GetResponse();
        }
    }
}

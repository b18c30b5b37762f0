/*
 * Reads a response body as text and classifies status codes. EnsureSuccess throws a WebException
 * carrying the response for any status outside 200–299.
 */
using System.IO;
using System.Net;

namespace System.Net
{
    public static class HttpWebResponseExtensions
    {
        public static string Content(this HttpWebResponse response)
        {
            // A length of 0 or a 204 status returns null after closing the response. An unknown
            // length (-1) still falls through and reads the stream.
            if (response.ContentLength == 0 || response.StatusCode == HttpStatusCode.NoContent)
            {
                response.Close();
                return null;
            }

            using (Stream stream = response.GetResponseStream())
            {
                if (stream == null)
                    return null;

                using (StreamReader reader = new StreamReader(stream))
                    return reader.ReadToEnd();
            }
        }
        
        public static bool IsSuccessful(this HttpWebResponse response)
        {
            // For example, 204 counts as success, while 199 and 304 fail.
            return (int)response.StatusCode >= 200 && (int)response.StatusCode < 300;
        }

        public static void EnsureSuccess(this HttpWebResponse response)
        {
            if (!response.IsSuccessful())
                throw new WebException("Request failed", null, WebExceptionStatus.ReceiveFailure, response);
        }
    }
}

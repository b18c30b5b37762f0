using System.IO;
using System.Net;

namespace System.Net
{
    public static class HttpWebResponseExtensions
    {
        public static string Content(this HttpWebResponse response)
        {
            if (response.ContentLength < 1)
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
            return response.StatusCode == HttpStatusCode.OK ||
                response.StatusCode == HttpStatusCode.Created ||
                response.StatusCode == HttpStatusCode.Accepted;
        }

        public static void EnsureSuccess(this HttpWebResponse response)
        {
            if (!response.IsSuccessful())
                throw new WebException("Request failed", null, WebExceptionStatus.ReceiveFailure, response);
        }
    }
}

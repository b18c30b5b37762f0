/*
 * Extension methods that set the HTTP verb on an HttpWebRequest, write a string body, and send the
 * request either blocking or through BeginGetResponse callbacks. The blocking forms call Send and
 * EnsureSuccess, so a status outside 2xx surfaces as a thrown WebException. The callback forms
 * hand the response text to successCallback and any exception to errorCallback. Each method sets
 * Method before calling ContentRaw, because writing the body opens the request stream.
 */
using System;
using System.IO;
using System.Net;
using PRILALIN.Web;

namespace System.Net
{
    public static class HttpRawWebRequestExtensions
    {
        public static void ContentRaw(this HttpWebRequest httpWebRequest, string content)
        {
            // A null content sets the length to zero and never opens the request stream, so the
            // request goes out with an empty body.
            if (content == null)
            {
                httpWebRequest.ContentLength = 0;
                return;
            }
            // Both usings must close before the response is requested, so that the written body is
            // flushed and finished.
            using (Stream requestStream = httpWebRequest.GetRequestStream())
            {
                using (StreamWriter writer = new StreamWriter(requestStream))
                    writer.Write(content);
            }
        }
        
        public static void SendRaw(this HttpWebRequest httpWebRequest, 
            Action<string> successCallback, Action<Exception> errorCallback)
        {
            // The lambda runs later, when the response arrives, so the caller is not blocked. A
            // non-2xx status, a read failure, or an exception thrown by successCallback itself all
            // land in errorCallback rather than reaching the caller.
            httpWebRequest.BeginGetResponse(ar =>
            {
                try
                {
                    using (var response = (HttpWebResponse)httpWebRequest.EndGetResponse(ar))
                    {
                        response.EnsureSuccess();
                        // Both callbacks may be null; with a null successCallback the response
                        // body is never read.
                        if (successCallback != null)
                            successCallback(response.Content());
                    }
                }
                catch (Exception ex)
                {
                    if (errorCallback != null)
                        errorCallback(ex);
                }
            }, null);
        }

        public static string GetRaw(this HttpWebRequest httpWebRequest)
        {
            httpWebRequest.Method = HttpMethod.GET;

            using (var response = httpWebRequest.Send())
            {
                response.EnsureSuccess();

                return response.Content();
            }
        }

        public static void GetRaw(this HttpWebRequest httpWebRequest, 
            Action<string> successCallback, Action<Exception> errorCallback)
        {
            httpWebRequest.Method = HttpMethod.GET;

            httpWebRequest.SendRaw(successCallback, errorCallback);
        }

        /// <summary>
        /// Only the status is checked here; the response body is never read or returned.
        /// </summary>
        public static void PostRaw(this HttpWebRequest httpWebRequest, string content)
        {
            httpWebRequest.Method = HttpMethod.POST;

            httpWebRequest.ContentRaw(content);

            using (var response = httpWebRequest.Send())
            {
                response.EnsureSuccess();
            }
        }

        public static void PostRaw(this HttpWebRequest httpWebRequest, string content, 
            Action<string> successCallback, Action<Exception> errorCallback)
        {
            httpWebRequest.Method = HttpMethod.POST;

            // ContentRaw runs on the caller's thread, so a WebException raised while opening or
            // writing the request stream is routed to errorCallback here. Exceptions of any other
            // type still propagate to the caller.
            try
            {
                httpWebRequest.ContentRaw(content);

                httpWebRequest.SendRaw(successCallback, errorCallback);
            }
            catch (WebException ex)
            {
                if (errorCallback != null)
                    errorCallback(ex);
            }
        }

        public static void PutRaw(this HttpWebRequest httpWebRequest, string content)
        {
            httpWebRequest.Method = HttpMethod.PUT;

            httpWebRequest.ContentRaw(content);

            using (var response = httpWebRequest.Send())
            {
                response.EnsureSuccess();
            }
        }

        public static void PutRaw(this HttpWebRequest httpWebRequest, string content, 
            Action<string> successCallback, Action<Exception> errorCallback)
        {
            httpWebRequest.Method = HttpMethod.PUT;

            try
            {
                httpWebRequest.ContentRaw(content);

                httpWebRequest.SendRaw(successCallback, errorCallback);
            }
            catch (WebException ex)
            {
                if (errorCallback != null)
                    errorCallback(ex);
            }
        }
    }
} 

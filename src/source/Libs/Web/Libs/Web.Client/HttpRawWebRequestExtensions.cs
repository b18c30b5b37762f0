using System;
using System.IO;
using System.Net;

namespace System.Net
{
    public static class HttpRawWebRequestExtensions
    {
        public static void ContentRaw(this HttpWebRequest httpWebRequest, string content)
        {
            if (content == null)
            {
                httpWebRequest.ContentLength = 0;
                return;
            }
            using (Stream requestStream = httpWebRequest.GetRequestStream())
            {
                using (StreamWriter writer = new StreamWriter(requestStream))
                    writer.Write(content);
            }
        }
        
        public static void SendRaw(this HttpWebRequest httpWebRequest, 
            Action<string> successCallback, Action<Exception> errorCallback)
        {
            httpWebRequest.BeginGetResponse(ar =>
            {
                try
                {
                    var response = (HttpWebResponse)httpWebRequest.EndGetResponse(ar);
                    response.EnsureSuccess();
                    if (successCallback != null)
                        successCallback(response.Content());
                }
                catch (WebException ex)
                {
                    if (errorCallback != null)
                        errorCallback(ex);
                }
            }, null);
        }

        public static string GetRaw(this HttpWebRequest httpWebRequest)
        {
            httpWebRequest.Method = HttpMethods.Get;

            using (var response = httpWebRequest.Send())
            {
                response.EnsureSuccess();

                return response.Content();
            }
        }

        public static void GetRaw(this HttpWebRequest httpWebRequest, 
            Action<string> successCallback, Action<Exception> errorCallback)
        {
            httpWebRequest.Method = HttpMethods.Get;

            httpWebRequest.SendRaw(successCallback, errorCallback);
        }

        public static void PostRaw(this HttpWebRequest httpWebRequest, string content)
        {
            httpWebRequest.Method = HttpMethods.Post;

            httpWebRequest.ContentRaw(content);

            using (var response = httpWebRequest.Send())
            {
                response.EnsureSuccess();
            }
        }

        public static void PostRaw(this HttpWebRequest httpWebRequest, string content, 
            Action<string> successCallback, Action<Exception> errorCallback)
        {
            httpWebRequest.Method = HttpMethods.Post;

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
            httpWebRequest.Method = HttpMethods.Put;

            httpWebRequest.ContentRaw(content);

            using (var response = httpWebRequest.Send())
            {
                response.EnsureSuccess();
            }
        }

        public static void PutRaw(this HttpWebRequest httpWebRequest, string content, 
            Action<string> successCallback, Action<Exception> errorCallback)
        {
            httpWebRequest.Method = HttpMethods.Put;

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

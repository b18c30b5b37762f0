/*
 * Builds and sends HTTP requests through HttpWebRequest, and turns bodies to and from XML, JSON or
 * plain text by matching the request or response content type. It also keeps a folder of requests
 * to send later. HttpRequestFactory joins a base URI with a path, stamps its one content type on
 * each HttpWebRequest, and wraps it in an HttpRequest that shares the factory's serializer and
 * deserializer. HttpRequest sets the method, writes the body through the serializer, sends
 * synchronously or with callbacks, and passes the response to the deserializer. SendCache writes a
 * request's URI, content type, method and body to a file named by a time-and-counter Guid.
 * SendCached later rebuilds each file through the factory and resends it, deleting the file unless
 * the failure was a connect, send or timeout error.
 */
using System;
using System.Text;
using System.IO;
using System.Runtime.Serialization;
using System.Net;
using Newtonsoft.Json;
using System.Threading;
using PRILALIN.Web.Extensions;

#pragma warning disable 1591

namespace PRILALIN.Web.Caches
{
    /// <summary>
    /// Stores one request per file under a folder. Each file holds the URI, content type and method
    /// on its first three lines and the serialized body after them, which is the layout Get reads
    /// back.
    /// </summary>
    public class SendCache
    {
        /// <summary>
        /// Guards every file listing, read, write and delete of this instance, so Add, Get and
        /// SendCached called from different threads do not work on the same file at once. As a
        /// per-instance object, it does not coordinate separate instances that use the same folder.
        /// </summary>
        private readonly object _lockObject;
        private readonly string _path;
        /// <summary>
        /// Receives the exception when a cached request fails for a reason IsHandlable rejects. It
        /// may be null, in which case the failure is dropped after the file is deleted.
        /// </summary>
        private readonly Action<Exception> _failedToSendLaterCallback;
        /// <summary>
        /// Supplies the serializer that writes bodies in Add&lt;T&gt;. Get uses its CreateWith to
        /// rebuild each stored request.
        /// </summary>
        private readonly HttpRequestFactory _httpRequestFactory;

        public SendCache(string path, Action<Exception> failedToSendLaterCallback, HttpRequestFactory httpRequestFactory)
        {
            _lockObject = new object();
            _path = path;
            _failedToSendLaterCallback = failedToSendLaterCallback;
            _httpRequestFactory = httpRequestFactory;

            // Directory.CreateDirectory also creates any missing parent folders, so a nested path
            // works on first use.
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }

        private String[] GetFiles()
        {
            lock (_lockObject)
            {
                return Directory.GetFiles(_path);
            }
        }

        private void DeleteFile(String file)
        {
            lock (_lockObject)
            {
                if (File.Exists(file))
                {
                    File.Delete(file);
                }
            }
        }

        /// <summary>
        /// Saves the request's URI, content type and method as they are at this moment, followed by
        /// the body. Later changes to the request object do not reach the file.
        /// </summary>
        public void Add<T>(HttpRequest request, T data)
        {
            if (request == null)
                return;

            var rawRequest = request.Raw;
            var serializer = _httpRequestFactory.Serializer;

            // SeqGuid.New() combines the current UTC ticks with a process-wide counter, so two
            // calls within the same tick still get different file names.
            var filepath = Path.Combine(this._path, SeqGuid.New().ToString());
            lock (_lockObject)
            {
                using (var writer = new StreamWriter(filepath, false, Encoding.UTF8))
                {
                    writer.WriteLine(rawRequest.RequestUri.ToString());
                    writer.WriteLine(rawRequest.ContentType);
                    writer.WriteLine(rawRequest.Method);
                    // The flush is needed because the XML branch of HttpContentSerializer writes
                    // to writer.BaseStream directly. Without it, the three header lines could
                    // still sit in the writer's buffer and end up after the body.
                    writer.Flush();
                    // If the content type is none of the three HttpContentType values, this throws
                    // NotSupportedException. The file then keeps only the header lines already
                    // written.
                    serializer.Execute(writer, rawRequest.ContentType, data);
                }
            }
        }

        /// <summary>
        /// Stores a request without a body: only the three header lines are written, and Get later
        /// copies an empty remainder into the request stream.
        /// </summary>
        public void Add(HttpRequest request)
        {
            if (request == null)
                return;

            var rawRequest = request.Raw;

            var filepath = Path.Combine(this._path, SeqGuid.New().ToString());
            lock (_lockObject)
            {
                using (var writer = new StreamWriter(filepath, false, Encoding.UTF8))
                {
                    writer.WriteLine(rawRequest.RequestUri.ToString());
                    writer.WriteLine(rawRequest.ContentType);
                    writer.WriteLine(rawRequest.Method);
                }
            }
        }

        /// <summary>
        /// Rebuilds a request from a cache file. The first line goes to the factory's CreateWith,
        /// and the second and third lines overwrite the content type and method the factory set, so
        /// the stored values win. Everything after the third line is copied unchanged into the
        /// request stream, so the body is already written when SendCached asks for a response.
        /// </summary>
        public HttpRequest Get(String filePath)
        {
            if (String.IsNullOrEmpty(filePath))
                return null;

            // The lock is held while the request stream is opened and written, so other cache
            // operations of this instance also wait for that network step.
            lock (_lockObject)
            {
                using (var reader = new StreamReader(filePath, Encoding.UTF8))
                {
                    var request = _httpRequestFactory.CreateWith(reader.ReadLine());
                    var rawRequest = request.Raw;
                    rawRequest.ContentType = reader.ReadLine();
                    rawRequest.Method = reader.ReadLine();

                    // Method is assigned before GetRequestStream because HttpWebRequest checks the
                    // method at that call to decide whether a body is allowed.
                    using (var stream = rawRequest.GetRequestStream())
                    {
                        // Disposing this writer flushes the copied text and closes the request
                        // stream. A StreamWriter built without an encoding writes UTF-8.
                        using (var writer = new StreamWriter(stream))
                        {
                            reader.CopyTo(writer);
                        }
                    }

                    return request;
                }
            }
        }

        /// <summary>
        /// Tries to resend every file present when the call starts. A file is deleted after a
        /// successful response. It is kept when the failure is a WebException that IsHandlable
        /// accepts, so a later call retries it. For any other failure, including errors while
        /// reading the file, it is deleted and the exception goes to the callback.
        /// </summary>
        public void SendCached()
        {
            // GetFiles returns a snapshot taken under the lock, so files added during the loop
            // wait for the next call. Each file is handled on its own, and one failure does not
            // stop the rest.
            Array.ForEach(GetFiles(), filePath =>
            {
                try
                {
                    var request = Get(filePath);
                    using (var response = request.Raw.Send())
                    {
                        response.EnsureSuccess();
                    }
                    DeleteFile(filePath);
                }
                catch (Exception ex)
                {
                    var webException = ex as WebException;
                    if (webException != null && IsHandlable(webException))
                    {
                        // Returning only leaves the lambda for this file. ForEach goes on to the
                        // next file, and this one stays on disk for the next SendCached.
                        return;
                    }
                    DeleteFile(filePath);
                    if (_failedToSendLaterCallback != null)
                        _failedToSendLaterCallback(ex);
                }
            });
        }

        /// <summary>
        /// Returns true only for ConnectFailure, SendFailure and Timeout. Any other status, such as
        /// ProtocolError, gives false, so that cached file is discarded.
        /// </summary>
        public bool IsHandlable(WebException ex)
        {
            return ex.Status == WebExceptionStatus.ConnectFailure ||
                ex.Status == WebExceptionStatus.SendFailure ||
                ex.Status == WebExceptionStatus.Timeout;
        }
    }
    /// <summary>
    /// Makes Guids from the current UTC time and a counter, so names created in the same tick still
    /// differ.
    /// </summary>
    public class SeqGuid
    {
        /// <summary>
        /// Shared by all threads and incremented atomically. After Int32.MaxValue it wraps to
        /// Int32.MinValue, as Interlocked.Increment does.
        /// </summary>
        private static Int32 requestCounter;

        public static Guid New()
        {
            // On little-endian machines, BitConverter yields the eight tick bytes least
            // significant first. Reversing puts the most significant byte first.
            var timeSerial = BitConverter.GetBytes(DateTime.UtcNow.Ticks);
            Array.Reverse(timeSerial);

            var count = Interlocked.Increment(ref requestCounter);

            var requestCount = BitConverter.GetBytes(count);
            Array.Reverse(requestCount);

            // Before reordering, bytes 0 to 7 hold the reversed ticks, bytes 8 to 11 stay zero,
            // and bytes 12 to 15 hold the reversed counter. For count 1 on a little-endian
            // machine, the last four bytes are 00 00 00 01.
            var guidBytes = new byte[16];
            Array.Copy(timeSerial, 0, guidBytes, 0, timeSerial.Length);
            Array.Copy(requestCount, 0, guidBytes, 12, requestCount.Length);

            // The extension reshuffles these sixteen bytes before they reach the Guid constructor.
            return guidBytes.TransfromToGuidWithProperSorting();
        }
    }
}

namespace PRILALIN.Web.Extensions
{
    public static class GuidExtensions
    {
        /// <summary>
        /// Reorders sixteen input bytes into a new Guid. Input bytes 10 to 15 become its first six
        /// bytes, 8 and 9 the next two, 6 and 7 the next two, 4 and 5 the next two, and 0 to 3 the
        /// last four. With SeqGuid's layout, the counter lands in bytes 2 to 5 and the tick bytes
        /// in bytes 8 to 15. An input shorter than sixteen bytes throws IndexOutOfRangeException.
        /// </summary>
        public static Guid TransfromToGuidWithProperSorting(this byte[] bytes)
        {
            var guidBytes = new byte[16];
            guidBytes[0] = bytes[10];
            guidBytes[1] = bytes[11];
            guidBytes[2] = bytes[12];
            guidBytes[3] = bytes[13];
            guidBytes[4] = bytes[14];
            guidBytes[5] = bytes[15];
            guidBytes[6] = bytes[8];
            guidBytes[7] = bytes[9];
            guidBytes[8] = bytes[6];
            guidBytes[9] = bytes[7];
            guidBytes[10] = bytes[4];
            guidBytes[11] = bytes[5];
            guidBytes[12] = bytes[0];
            guidBytes[13] = bytes[1];
            guidBytes[14] = bytes[2];
            guidBytes[15] = bytes[3];

            // The Guid(byte[]) constructor reads the first four bytes, then two, then two, as
            // little-endian numbers, so ToString shows those groups byte-reversed.
            return new Guid(guidBytes);
        }
    }
}

namespace PRILALIN.Web.Extensions
{
    public static class StreamReaderExtensions
    {
        /// <summary>
        /// Copies everything left in the reader to the writer in chunks of up to 1024 chars until
        /// Read returns 0. It does not flush, so the caller's disposal of the writer pushes out the
        /// last chunk. On SendCache's reader, after the header lines, it copies only the body.
        /// </summary>
        public static void CopyTo(this StreamReader reader, StreamWriter writer)
        {
            var buffer = new char[1024];
            int copied;

            while ((copied = reader.Read(buffer, 0, buffer.Length)) != 0)
                writer.Write(buffer, 0, copied);
        }
    }
}

namespace PRILALIN.Web
{
    /// <summary>
    /// Picks the format by exact string match of the response ContentType against the
    /// HttpContentType constants, charset included. For example, application/json without a charset
    /// falls to the NotSupportedException branch.
    /// </summary>
    public class HttpContentDeserializer : IHttpContentDeserializer
    {
        public virtual T Execute<T>(HttpWebResponse response)
        {
            T result;

            if (response.ContentType == HttpContentType.XML)
            {
                var deserializer = new DataContractSerializer(typeof(T));
                using (var stream = response.GetResponseStream())
                {
                    if (stream == null)
                    {
                        // A null response stream yields default(T), such as null for a reference
                        // type or 0 for int.
                        return default(T);
                    }

                    result = (T)deserializer.ReadObject(stream);
                }
            }
            else if (response.ContentType == HttpContentType.JSON)
            {
                var deserializer = new JsonSerializer();
                using (var stream = response.GetResponseStream())
                {
                    if (stream == null)
                    {
                        return default(T);
                    }

                    using (var reader = new StreamReader(stream))
                    {
                        using (var jsonReader = new JsonTextReader(reader))
                        {
                            result = deserializer.Deserialize<T>(jsonReader);
                        }
                    }
                }
            }
            else if (response.ContentType == HttpContentType.Text)
            {
                using (var stream = response.GetResponseStream())
                {
                    if (stream == null)
                    {
                        return default(T);
                    }

                    using (var reader = new StreamReader(stream))
                    {
                        // Casting through Object lets the string be cast to T. This succeeds only
                        // when T is string or object; otherwise it throws InvalidCastException.
                        result = (T)((Object)reader.ReadToEnd());
                    }
                }
            }
            else
            {
                // The response is closed before throwing, so its connection is released even
                // though no body is read.
                response.Close();
                throw new NotSupportedException("Unsupported ContentType for deserializing");
            }

            return result;
        }
    }
}

namespace PRILALIN.Web
{
    public class HttpContentSerializer : IHttpContentSerializer
    {
        /// <summary>
        /// Writes content through an existing writer in the format named by contentType. In the
        /// JSON branch, disposing the JsonTextWriter by default also closes the wrapped writer, so
        /// nothing more can be written to it after a JSON body.
        /// </summary>
        public virtual void Execute<T>(StreamWriter writer, String contentType, T content)
        {
            if (contentType == HttpContentType.XML)
            {
                var serializer = new DataContractSerializer(typeof(T));

                // This bypasses writer and writes to its underlying stream, so anything buffered
                // in writer must be flushed first, as SendCache.Add<T> does.
                serializer.WriteObject(writer.BaseStream, content);
            }
            else if (contentType == HttpContentType.JSON)
            {
                var serializer = new JsonSerializer();

                using (var jsonWriter = new JsonTextWriter(writer))
                {
                    serializer.Serialize(jsonWriter, content);
                }
            }
            else if (contentType == HttpContentType.Text)
            {
                // For a generic T this binds to Write(object), which writes the value's ToString()
                // text. A null content writes nothing.
                writer.Write(content);
            }
            else
            {
                throw new NotSupportedException("Unsupported ContentType for serializing");
            }
        }

        /// <summary>
        /// Writes content straight into the request body, and each branch disposes the request
        /// stream to end the body before GetResponse. HttpRequest assigns Method before calling
        /// this, since GetRequestStream checks the method.
        /// </summary>
        public virtual void Execute<T>(HttpWebRequest request, T content)
        {
            if (request.ContentType == HttpContentType.XML)
            {
                var serializer = new DataContractSerializer(typeof(T));

                using (var stream = request.GetRequestStream())
                {
                    serializer.WriteObject(stream, content);
                }
            }
            else if (request.ContentType == HttpContentType.JSON)
            {
                var serializer = new JsonSerializer();

                using (var stream = request.GetRequestStream())
                {
                    using (var writer = new StreamWriter(stream))
                    {
                        using (var jsonWriter = new JsonTextWriter(writer))
                        {
                            serializer.Serialize(jsonWriter, content);
                        }
                    }
                }
            }
            else if (request.ContentType == HttpContentType.Text)
            {
                using (var stream = request.GetRequestStream())
                {
                    using (var writer = new StreamWriter(stream))
                    {
                        writer.Write(content);
                    }
                }
            }
            else
            {
                throw new NotSupportedException("Unsupported ContentType for serializing");
            }
        }
    }
}

namespace PRILALIN.Web
{
    /// <summary>
    /// The serializer and deserializer compare these values by exact string equality, so the
    /// charset suffix is part of every match.
    /// </summary>
    public class HttpContentType
    {
        /// <summary>
        /// text/xml
        /// </summary>
        public const String XML = "text/xml; charset=utf-8";
        /// <summary>
        /// application/json
        /// </summary>
        public const String JSON = "application/json; charset=utf-8";
        /// <summary>
        /// plain text
        /// </summary>
        public const String Text = "text/plain; charset=utf-8";
    }
}

namespace PRILALIN.Web
{
    public class HttpMethod
    {
        /// <summary>
        /// HyperText Transfer Protocol presenting Get method.
        /// </summary>
        public const String GET = "GET";
        /// <summary>
        /// HyperText Transfer Protocol presenting Head method.
        /// </summary>
        public const String HEAD = "HEAD";
        /// <summary>
        /// HyperText Transfer Protocol presenting Post method.
        /// </summary>
        public const String POST = "POST";
        /// <summary>
        /// HyperText Transfer Protocol presenting Put method.
        /// </summary>
        public const String PUT = "PUT";
        /// <summary>
        /// HyperText Transfer Protocol presenting Delete method.
        /// </summary>
        public const String DELETE = "DELETE";
        /// <summary>
        /// HyperText Transfer Protocol presenting Trace method.
        /// </summary>
        public const String TRACE = "TRACE";
        /// <summary>
        /// HyperText Transfer Protocol presenting Connect method.
        /// </summary>
        public const String CONNECT = "CONNECT";
    }
}

namespace PRILALIN.Web
{
    /// <summary>
    /// Wraps a single HttpWebRequest. Each verb method sets Method, optionally writes a body, then
    /// sends. HttpWebRequest objects are single-use, so one instance serves one call.
    /// </summary>
    public class HttpRequest
    {
        private readonly HttpWebRequest _request;
        private readonly IHttpContentDeserializer _deserializer;
        private readonly IHttpContentSerializer _serializer;

        /// <summary>
        /// This constructor leaves the serializer and deserializer null. Content&lt;T&gt; with
        /// non-null content, and Response on a non-empty body, need the three-argument constructor.
        /// </summary>
        public HttpRequest(HttpWebRequest request)
        {
            _request = request;
        }

        public HttpRequest(HttpWebRequest request, IHttpContentDeserializer deserializer, IHttpContentSerializer serializer)
            : this(request)
        {
            _deserializer = deserializer;
            _serializer = serializer;
        }

        public HttpWebRequest Raw
        {
            get
            {
                return _request;
            }
        }

        /// <summary>
        /// Declares an empty body by setting ContentLength to 0. Content&lt;T&gt; calls this for
        /// null content.
        /// </summary>
        public void Content()
        {
            _request.ContentLength = 0;
        }

        public void Content<T>(T content)
        {
            if (content == null) { Content(); return; }
            _serializer.Execute(_request, content);
        }

        /// <summary>
        /// Turns a response into TResult. An empty body, detected by ContentLength 0 or status 204,
        /// closes the response and gives default(TResult). ContentLength is -1 when the length is
        /// unknown, so such responses still reach the deserializer.
        /// </summary>
        public TResult Response<TResult>(HttpWebResponse response)
        {
            if (response.ContentLength == 0 || response.StatusCode == HttpStatusCode.NoContent)
            {
                response.Close();
                return default(TResult);
            }
            else
            {
                return _deserializer.Execute<TResult>(response);
            }
        }

        /// <summary>
        /// Writes the body and returns the raw response without deserializing it, leaving the
        /// caller to dispose it. Method must already be set.
        /// </summary>
        public HttpWebResponse Send<T>(T content)
        {
            Content(content);
            return (HttpWebResponse)_request.GetResponse();
        }

        /// <summary>
        /// Sends without writing a body, passes the response to EnsureSuccess, then deserializes it
        /// through Response.
        /// </summary>
        public TResult Send<TResult>()
        {
            var response = _request.Send();
            response.EnsureSuccess();

            return Response<TResult>(response);
        }

        /// <summary>
        /// Starts the request asynchronously. The lambda runs later on a thread chosen by the
        /// runtime, so both callbacks run off the caller's thread. Any exception inside the lambda,
        /// including one from deserializing or from successCallback itself, goes to errorCallback,
        /// and it is dropped when errorCallback is null.
        /// </summary>
        public void Send<TResult>(Action<TResult> successCallback, Action<Exception> errorCallback)
        {
            _request.BeginGetResponse(ar =>
            {
                try
                {
                    var response = (HttpWebResponse)_request.EndGetResponse(ar);

                    if (successCallback != null)
                    {
                        successCallback(Response<TResult>(response));
                    }
                    else
                    {
                        // Without a success callback, the response is closed here so its
                        // connection is freed.
                        response.Close();
                    }
                }
                catch (Exception ex)
                {
                    if (errorCallback != null)
                    {
                        errorCallback(ex);
                    }
                }
            }, null);
        }

        /// <summary>
        /// Gets this resource.
        /// </summary>
        /// <typeparam name="TResult">Specifies the return type.</typeparam>
        /// <returns>Returns the result.</returns>
        /// <exception cref="System.Net.WebException">An error occurred while sending the request.</exception>
        /// <exception cref="System.NotSupportedException">Thrown when result's content-type is invalid. If you want to handle not supported exception, use <see cref="PRILALIN.Web.HttpRequest.Get<TResult>(Action<TResult>, Action<Exception>)"/></exception>
        public TResult Get<TResult>()
        {
            // Get writes no body, so the request stream is never opened for a GET.
            _request.Method = HttpMethod.GET;
            return Send<TResult>();
        }

        /// <summary>
        /// Sends HTTP GET request asynchronously.
        /// </summary>
        /// <typeparam name="TResult">Specifies the return type.</typeparam>
        /// <param name="successCallback">A callback indicating success.</param>
        /// <param name="errorCallback">A callback indicating error.</param>
        public void Get<TResult>(Action<TResult> successCallback, Action<Exception> errorCallback)
        {
            _request.Method = HttpMethod.GET;
            Send<TResult>(successCallback, errorCallback);
        }

        /// <summary>
        /// Sends HTTP POST request.
        /// </summary>
        /// <typeparam name="T">Specifies the sending content's type.</typeparam>
        /// <param name="content">The HTTP body that will be sent to HTTP POST request.</param>
        public void Post<T>(T content)
        {
            // Method is set first because Content opens the request stream, which needs the final
            // method.
            _request.Method = HttpMethod.POST;
            Content(content);
            using (var response = _request.Send())
            {
                response.EnsureSuccess();
            }
        }
        /// <summary>
        /// Sends HTTP POST request.
        /// </summary>
        /// <typeparam name="TResult">Specifies the returning content's type.</typeparam>
        /// <typeparam name="T">Specifies the sending content's type.</typeparam>
        /// <param name="content">The HTTP body that will be sent to HTTP POST request.</param>
        /// <returns>The return type as a result of POST request.</returns>
        public TResult Post<TResult, T>(T content)
        {
            _request.Method = HttpMethod.POST;
            Content(content);

            var response = _request.Send();
            return Response<TResult>(response);
        }
        
        /// <summary>
        /// Sends HTTP POST request.
        /// </summary>
        /// <typeparam name="TResult">Specifies the return type.</typeparam>
        /// <typeparam name="T">Specifies the sending content's type.</typeparam>
        /// <param name="content">The HTTP body that will be sent to HTTP POST request.</param>
        /// <param name="successCallback">A callback indicating success.</param>
        /// <param name="errorCallback">A callback indicating error.</param>
        public void Post<TResult, T>(T content, Action<TResult> successCallback, Action<Exception> errorCallback)
        {
            // Content runs synchronously here. A WebException from opening the request stream goes
            // to errorCallback, while other exceptions, such as NotSupportedException from the
            // serializer, are thrown to the caller.
            _request.Method = HttpMethod.POST;
            try
            {
                Content(content);
                Send(successCallback, errorCallback);
            }
            catch (WebException ex)
            {
                if (errorCallback != null)
                {
                    errorCallback(ex);
                }
            }
        }
        /// <summary>
        /// Sends HTTP PUT request.
        /// </summary>
        /// <typeparam name="T">Specifies the sending content's type.</typeparam>
        /// <param name="content">The HTTP body that will be sent to HTTP PUT request.</param>
        public void Put<T>(T content)
        {
            _request.Method = HttpMethod.PUT;
            Content(content);
            using (var response = _request.Send())
            {
                response.EnsureSuccess();
            }
        }

        /// <summary>
        /// Sends HTTP PUT request.
        /// </summary>
        /// <typeparam name="TResult">Specifies the returning content's type.</typeparam>
        /// <typeparam name="T">Specifies the sending content's type.</typeparam>
        /// <param name="content">The HTTP body that will be sent to HTTP PUT request.</param>
        /// <returns>The return type as a result of PUT request.</returns>
        public TResult Put<TResult, T>(T content)
        {
            _request.Method = HttpMethod.PUT;
            Content(content);

            var response = _request.Send();
            return Response<TResult>(response);
        }
        /// <summary>
        /// Sends HTTP PUT request.
        /// </summary>
        /// <typeparam name="TResult">Specifies the return type.</typeparam>
        /// <typeparam name="T">Specifies the sending content's type.</typeparam>
        /// <param name="content">The HTTP body that will be sent to HTTP PUT request.</param>
        /// <param name="successCallback">A callback indicating success.</param>
        /// <param name="errorCallback">A callback indicating error.</param>
        public void Put<TResult, T>(T content, Action<TResult> successCallback, Action<Exception> errorCallback)
        {
            // Same flow as the callback form of Post: the body is written synchronously, and only
            // a WebException from that step is routed to errorCallback.
            _request.Method = HttpMethod.PUT;
            try
            {
                Content(content);
                Send(successCallback, errorCallback);
            }
            catch (WebException ex)
            {
                if (errorCallback != null)
                {
                    errorCallback(ex);
                }
            }
        }
        /// <summary>
        /// Sends HTTP DELETE request.
        /// </summary>
        public void Delete()
        {
            _request.Method = HttpMethod.DELETE;
            using (var response = _request.Send())
            {
                response.EnsureSuccess();
            }
        }
        /// <summary>
        /// Sends HTTP DELETE request asynchronously.
        /// </summary>
        /// <typeparam name="TResult">Specifies the return type.</typeparam>
        /// <param name="successCallback">A callback indicating success.</param>
        /// <param name="errorCallback">A callback indicating error.</param>
        public void Delete<TResult>(Action<TResult> successCallback, Action<Exception> errorCallback)
        {
            // Sends with no body written; the response flows to the callbacks as in Get.
            _request.Method = HttpMethod.DELETE;
            Send(successCallback, errorCallback);
        }
    }
}

namespace PRILALIN.Web
{
    /// <summary>
    /// Creates HttpRequest objects that share one base URI, one content type, and one serializer
    /// and deserializer pair.
    /// </summary>
    public class HttpRequestFactory
    {
        private readonly String _baseUri;
        private readonly String _contentType;
        private readonly IHttpContentSerializer _serializer;
        private readonly IHttpContentDeserializer _deserializer;

        public HttpRequestFactory(String baseUri, String contentType)
            : this(baseUri, contentType, new HttpContentDeserializer(), new HttpContentSerializer())
        {

        }

        public HttpRequestFactory(String baseUri, String contentType, IHttpContentDeserializer deserializer, IHttpContentSerializer serializer)
        {
            // The content type is required because every created request gets it and the
            // serializers pick their format from it. A null baseUri is allowed and treated as
            // empty.
            if (String.IsNullOrEmpty(contentType))
            {
                throw new ArgumentException("Please specify contentType", "contentType");
            }

            _baseUri = baseUri ?? String.Empty;
            _contentType = contentType;
            _deserializer = deserializer;
            _serializer = serializer;
        }

        public IHttpContentSerializer Serializer
        {
            get
            {
                return _serializer;
            }
        }

        public IHttpContentDeserializer Deserializer
        {
            get
            {
                return _deserializer;
            }
        }

        private String ComposeUri(String pathAndQuery)
        {
            if (String.IsNullOrEmpty(pathAndQuery))
                return _baseUri;

            if (_baseUri.EndsWith("/") || pathAndQuery.StartsWith("/"))
            {
                return _baseUri + pathAndQuery;
            }
            else
            {
                return _baseUri + "/" + pathAndQuery;
            }
        }

        public virtual HttpRequest Create(String pathAndQuery)
        {
            var request = (HttpWebRequest)WebRequest.Create(ComposeUri(pathAndQuery));
            request.ContentType = _contentType;
            return new HttpRequest(request, _deserializer, _serializer);
        }

        /// <summary>
        /// Uses the given URI as is and ignores the base. SendCache.Get relies on this, since the
        /// first stored line is the full URI.
        /// </summary>
        public virtual HttpRequest CreateWith(String fullUri)
        {
            var request = (HttpWebRequest)WebRequest.Create(fullUri);
            request.ContentType = _contentType;
            return new HttpRequest(request, _deserializer, _serializer);
        }

        /// <summary>
        /// Segments are joined with slashes before ComposeUri: users and 5 give base/users/5, and
        /// no segments give the base alone. Segments are not escaped here.
        /// </summary>
        public virtual HttpRequest CreateWithSegments(params String[] segments)
        {
            var request = (HttpWebRequest)WebRequest.Create(ComposeUri(String.Join("/", segments)));
            request.ContentType = _contentType;
            return new HttpRequest(request, _deserializer, _serializer);
        }
    }
}

#pragma warning restore 1591

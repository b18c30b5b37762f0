/*
 * A background thread blocks on GetContext, records each request under a lock, and answers from
 * the public fields as they stand at that moment. Tests therefore change those fields between
 * sends. Dispose closes the listener, which ends the thread's loop. The static helpers give the
 * tests an unused loopback port and turn a call made with success and error callbacks into a value
 * they can assert on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace PRILALIN.Web.Tests
{
    /// <summary>
    /// The server side of a test: an HttpListener on 127.0.0.1 at a free port that records
    /// what it received and answers with the status, content type and body that the test sets.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<String[]> _received = new List<String[]>();

        /// <summary>
        /// These fields are read again for each reply without a lock, so tests set them before they
        /// send.
        /// </summary>
        public int Status = 200;
        public String ContentType;
        public String Body = String.Empty;
        public bool Chunked;

        public TestServer()
        {
            // HttpListener prefixes must end in "/", and the base URI keeps that slash.
            BaseUri = "http://127.0.0.1:" + FreePort() + "/";
            _listener.Prefixes.Add(BaseUri);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public String BaseUri { get; private set; }

        /// <summary>Each request received: method, path, content type and body.</summary>
        public String[][] Received
        {
            get
            {
                lock (_received)
                {
                    // Copying under the lock gives the caller a snapshot while the serving thread
                    // keeps adding.
                    return _received.ToArray();
                }
            }
        }

        public static int FreePort()
        {
            // Port 0 lets the operating system choose an unused port, and stopping the probe frees
            // it for the listener or a failed connect.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    // GetContext throws once the listener is closed, and returning here ends the
                    // thread.
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                var request = context.Request;
                using (var reader = new StreamReader(request.InputStream))
                {
                    lock (_received)
                    {
                        // The request is recorded before the reply is written, so it is already in
                        // Received by the time the client sees an answer.
                        _received.Add(new[] { request.HttpMethod, request.Url.AbsolutePath, request.ContentType, reader.ReadToEnd() });
                    }
                }

                var body = Encoding.UTF8.GetBytes(Body);
                context.Response.StatusCode = Status;
                context.Response.ContentType = ContentType;
                // Without ContentLength64, HttpListener sends the reply with chunked transfer
                // encoding.
                if (!Chunked)
                {
                    context.Response.ContentLength64 = body.Length;
                }
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        /// <summary>Starts a callback call and returns what reached its success or its error callback.</summary>
        public static Object Callback<TResult>(Action<Action<TResult>, Action<Exception>> call)
        {
            var done = new TaskCompletionSource<Object>();
            // Both paths complete the task with a result, so an error is returned as a value
            // instead of faulting the task. TrySetResult ignores a second callback.
            call(result => done.TrySetResult(result), error => done.TrySetResult(error));
            Assert.True(done.Task.Wait(TimeSpan.FromSeconds(20)), "no callback in time");
            return done.Task.Result;
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }

    /// <summary>
    /// The empty namespace matches the bare &lt;Item&gt; XML in the tests, and the member names
    /// stay Id and Name.
    /// </summary>
    [DataContract(Namespace = "")]
    public class Item
    {
        [DataMember]
        public int Id { get; set; }

        [DataMember]
        public String Name { get; set; }
    }
}

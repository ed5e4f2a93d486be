// The example host's part inside ASP.NET's application domain: runs each request that the listener hands on
// (verb, path, query, headers, body) through HttpRuntime and gives back the status, headers and body.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace Host
{
    /// <summary>
    /// Lives in the ASP.NET application domain that ApplicationHost.CreateApplicationHost sets up.
    /// Deriving from MarshalByRefObject means the listener side holds a proxy, so each Process call
    /// runs here and only its arguments and the returned arrays cross the domain boundary.
    /// </summary>
    public class AspNetHost : MarshalByRefObject
    {
        /// <summary>
        /// A null lease means the remoting proxy never expires, so the host keeps working however
        /// long no request comes in; with the default lease, calls after an idle spell would fail.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Returns a three-element array that Serve reads by index: the status as an int, the
        /// response headers as a flat name, value, name, value array, and the body bytes.
        /// </summary>
        public object[] Process(string verb, string path, string query, string[] headers, byte[] body)
        {
            var request = new WorkerRequest(verb, path, query, headers, body);
            HttpRuntime.ProcessRequest(request);
            // HttpRuntime.ProcessRequest can return before the page has finished, so this blocks
            // until EndOfRequest sets Done; reading the status, headers or body sooner could miss
            // part of them.
            request.Done.WaitOne();
            return new object[] { request.Status, request.ResponseHeaders.ToArray(), request.Body.ToArray() };
        }

        private class WorkerRequest : SimpleWorkerRequest
        {
            private readonly string _verb;
            private readonly string _path;
            /// <summary>
            /// Case-insensitive, so the header names that ASP.NET asks for match whatever case the
            /// client sent them in.
            /// </summary>
            private readonly Dictionary<string, string> _headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            private readonly byte[] _body;
            public readonly ManualResetEvent Done = new ManualResetEvent(false);
            public readonly List<string> ResponseHeaders = new List<string>();
            public readonly MemoryStream Body = new MemoryStream();
            public int Status = 200;

            public WorkerRequest(string verb, string path, string query, string[] headers, byte[] body)
                : base(path.TrimStart('/'), query, TextWriter.Null)
            {
                _verb = verb;
                _path = path;
                _body = body;
                for (int i = 0; i < headers.Length; i += 2)
                    _headers[headers[i]] = headers[i + 1];
            }

            public override string GetHttpVerbName()
            {
                return _verb;
            }

            public override string GetUriPath()
            {
                return _path;
            }

            public override string GetFilePath()
            {
                return _path;
            }

            public override string GetPathInfo()
            {
                return string.Empty;
            }

            public override string GetFilePathTranslated()
            {
                // The slash is trimmed because Path.Combine returns a rooted second part
                // unchanged; "/_layouts/15/x.aspx" maps to the application folder plus
                // "_layouts/15/x.aspx".
                return Path.Combine(HttpRuntime.AppDomainAppPath, _path.TrimStart('/'));
            }

            public override string GetKnownRequestHeader(int index)
            {
                // Known headers are looked up by their standard name in the same dictionary, so
                // both kinds share one store.
                return GetUnknownRequestHeader(GetKnownRequestHeaderName(index));
            }

            public override string GetUnknownRequestHeader(string name)
            {
                string value;
                return _headers.TryGetValue(name, out value) ? value : null;
            }

            public override string[][] GetUnknownRequestHeaders()
            {
                // Leaves out names that are known headers, since ASP.NET gets those through
                // GetKnownRequestHeader and would otherwise see them twice.
                return _headers.Where(h => GetKnownRequestHeaderIndex(h.Key) < 0).Select(h => new[] { h.Key, h.Value }).ToArray();
            }

            public override byte[] GetPreloadedEntityBody()
            {
                return _body;
            }

            public override bool IsEntireEntityBodyIsPreloaded()
            {
                return true;
            }

            public override void SendStatus(int statusCode, string statusDescription)
            {
                Status = statusCode;
            }

            public override void SendKnownResponseHeader(int index, string value)
            {
                SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value);
            }

            public override void SendUnknownResponseHeader(string name, string value)
            {
                // Added as name then value, the pairing that Serve walks two at a time.
                ResponseHeaders.Add(name);
                ResponseHeaders.Add(value);
            }

            public override void SendResponseFromMemory(byte[] data, int length)
            {
                Body.Write(data, 0, length);
            }

            public override void SendResponseFromFile(string filename, long offset, long length)
            {
                using (var file = File.OpenRead(filename))
                {
                    file.Position = offset;
                    // A negative length means to the end of the file: a 1000-byte file read from
                    // offset 200 gives an 800-byte buffer, and only the bytes that Read returns
                    // are written.
                    var buffer = new byte[length < 0 ? file.Length - offset : length];
                    Body.Write(buffer, 0, file.Read(buffer, 0, buffer.Length));
                }
            }

            public override void EndOfRequest()
            {
                Done.Set();
            }
        }
    }
}

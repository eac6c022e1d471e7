// Stand-in for Unity's UnityWebRequest and its upload/download handlers: written from this
// project's callers, not Unity's code. Requests go out as real HTTP through one shared HttpClient;
// the body is read on a pool thread and the operation completes on the main thread's next frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UploadHandler
    {
        internal byte[] _data;
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { _data = data; }
    }

    public class DownloadHandler
    {
        public virtual string text => null;

        internal virtual Stream Open() => Stream.Null;
        internal virtual void Finish(Stream s, bool ok) => s.Dispose();
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        private byte[] _bytes;

        /// <summary>
        /// The body is always decoded as UTF-8 here, while Unity uses the charset named in the
        /// response's Content-Type header and falls back to UTF-8 only when none is given.
        /// </summary>
        public override string text => _bytes != null ? Encoding.UTF8.GetString(_bytes) : null;

        internal override Stream Open() => new MemoryStream();

        internal override void Finish(Stream s, bool ok)
        {
            _bytes = ((MemoryStream)s).ToArray();
            s.Dispose();
        }
    }

    /// <summary>Streams the body into a file; the file is written even for an HTTP error status.</summary>
    public sealed class DownloadHandlerFile : DownloadHandler
    {
        private readonly string _path;

        public DownloadHandlerFile(string path) { _path = path; }

        /// <summary>Deletes the file when the download fails or is aborted.</summary>
        public bool removeFileOnAbort { get; set; }

        internal override Stream Open()
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(_path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            return new FileStream(_path, FileMode.Create, FileAccess.Write, FileShare.Read);
        }

        internal override void Finish(Stream s, bool ok)
        {
            s.Dispose();
            if (!ok && removeFileOnAbort)
            {
                try { File.Delete(_path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbPOST = "POST";

        private static readonly HttpClient s_client = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 32,
            AutomaticDecompression = System.Net.DecompressionMethods.All
        })
        { Timeout = Timeout.InfiniteTimeSpan };

        private readonly string _url;
        private readonly string _method;
        private readonly List<(string, string)> _headers = new List<(string, string)>();
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private UnityWebRequestAsyncOperation _op;
        private volatile bool _aborted;
        private long _received;
        private long _length = -1;
        private volatile bool _done;

        public UnityWebRequest(string url, string method)
        {
            _url = url;
            _method = method;
        }

        public static UnityWebRequest Get(string url) => new UnityWebRequest(url, kHttpVerbGET) { downloadHandler = new DownloadHandlerBuffer() };

        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }

        /// <summary>Seconds for the whole request; 0 means no limit.</summary>
        public int timeout { get; set; }

        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public bool isDone => _done;
        public ulong downloadedBytes => (ulong)Interlocked.Read(ref _received);

        public float downloadProgress
        {
            get
            {
                if (_done) return 1f;
                long length = Interlocked.Read(ref _length);
                return length > 0 ? Math.Min(1f, (float)Interlocked.Read(ref _received) / length) : 0f;
            }
        }

        public void SetRequestHeader(string name, string value)
        {
            if (_op != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its request header cannot be changed.");
            // Name and value are stored unchecked in this stub, while Unity throws an
            // ArgumentException for a null or empty header name.
            _headers.Add((name, value));
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (_op != null) throw new InvalidOperationException("UnityWebRequest has already been sent.");
            _op = new UnityWebRequestAsyncOperation();
            Task.Run(Run);
            return _op;
        }

        private async Task Run()
        {
            Result res;
            string err = null;
            long code = 0;
            DownloadHandler handler = downloadHandler;
            if (timeout > 0) _cts.CancelAfter(TimeSpan.FromSeconds(timeout));
            try
            {
                if (!Uri.TryCreate(_url, UriKind.Absolute, out Uri uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
                    throw new UriFormatException();
                using var request = new HttpRequestMessage(new HttpMethod(_method), uri);
                if (uploadHandler?._data != null) request.Content = new ByteArrayContent(uploadHandler._data);
                foreach ((string name, string value) in _headers)
                {
                    if (string.Equals(name, "Content-Type", StringComparison.OrdinalIgnoreCase))
                    {
                        if (request.Content != null) request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(value);
                    }
                    else if (!request.Headers.TryAddWithoutValidation(name, value))
                    {
                        request.Content?.Headers.TryAddWithoutValidation(name, value);
                    }
                }
                using HttpResponseMessage response = await s_client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, _cts.Token);
                code = (long)response.StatusCode;
                responseCode = code;
                if (response.Content.Headers.ContentLength is long len) Interlocked.Exchange(ref _length, len);
                res = code >= 400 ? Result.ProtocolError : Result.Success;
                if (res == Result.ProtocolError)
                    err = "HTTP/" + response.Version.ToString(2) + " " + code + " " + response.ReasonPhrase;
                if (handler != null)
                {
                    Stream sink;
                    try
                    {
                        sink = handler.Open();
                    }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                    {
                        Finish(Result.DataProcessingError, "Failed to write to the download file: " + e.Message, code);
                        return;
                    }
                    bool ok = false;
                    try
                    {
                        using Stream body = await response.Content.ReadAsStreamAsync(_cts.Token);
                        byte[] buffer = new byte[81920];
                        int n;
                        while ((n = await body.ReadAsync(buffer, 0, buffer.Length, _cts.Token)) > 0)
                        {
                            await sink.WriteAsync(buffer, 0, n, _cts.Token);
                            Interlocked.Add(ref _received, n);
                        }
                        ok = res == Result.Success;
                    }
                    finally
                    {
                        handler.Finish(sink, ok);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                res = Result.ConnectionError;
                err = _aborted ? "Request aborted" : "Request timeout";
            }
            catch (UriFormatException)
            {
                res = Result.ConnectionError;
                err = "Malformed URL";
            }
            catch (HttpRequestException e) when (e.HttpRequestError == HttpRequestError.NameResolutionError)
            {
                res = Result.ConnectionError;
                err = "Cannot resolve destination host";
            }
            catch (HttpRequestException)
            {
                res = Result.ConnectionError;
                err = "Cannot connect to destination host";
            }
            catch (IOException e)
            {
                res = Result.ConnectionError;
                err = "Receiving data failed: " + e.Message;
            }
            catch (Exception e)
            {
                res = Result.ConnectionError;
                err = e.Message;
            }
            Finish(res, err, code);
        }

        private void Finish(Result res, string err, long code)
        {
            result = res;
            error = err;
            responseCode = code;
            _done = true;
            _cts.Dispose();
            // isDone of the operation turns true on the main thread, where completed is raised.
            Engine.Context.Post(_ => _op.Complete(), null);
        }

        /// <summary>Aborts a request in flight; a partial file download is removed if asked.</summary>
        public void Dispose()
        {
            if (_done || _op == null) return;
            _aborted = true;
            try { _cts.Cancel(); } catch (ObjectDisposedException) { }
        }
    }
}

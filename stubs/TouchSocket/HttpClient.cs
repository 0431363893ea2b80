// Stand-in for the TouchSocket.Http library (not served by any registry here): an HTTP/1.1 client
// on the TCP client that writes requests and reads responses (Content-Length or chunked).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TouchSocket.Sockets;

namespace TouchSocket.Http
{
    public class StringHttpContent
    {
        public StringHttpContent(string content, Encoding encoding, string contentType)
        {
            Body = encoding.GetBytes(content);
            ContentType = $"{contentType}; charset={encoding.WebName}";
        }

        internal byte[] Body { get; }
        internal string ContentType { get; }
    }

    public class HttpRequest
    {
        private readonly Dictionary<string, string> _headers = new Dictionary<string, string>();
        private string _method = "GET";
        private string _url = "/";
        private StringHttpContent _content;

        public HttpRequest InitHeaders()
        {
            _headers["Accept"] = "*/*";
            _headers["Connection"] = "keep-alive";
            return this;
        }

        public HttpRequest SetUrl(string url)
        {
            _url = url;
            return this;
        }

        public HttpRequest SetHost(string host)
        {
            _headers["Host"] = host;
            return this;
        }

        public HttpRequest AsGet()
        {
            _method = "GET";
            return this;
        }

        public HttpRequest AsPost()
        {
            _method = "POST";
            return this;
        }

        public HttpRequest SetContent(StringHttpContent content)
        {
            _content = content;
            return this;
        }

        internal byte[] Build()
        {
            var head = new StringBuilder($"{_method} {_url} HTTP/1.1\r\n");
            foreach (var header in _headers)
                head.Append($"{header.Key}: {header.Value}\r\n");
            var body = _content?.Body ?? Array.Empty<byte>();
            if (_content != null)
                head.Append($"Content-Type: {_content.ContentType}\r\n");
            head.Append($"Content-Length: {body.Length}\r\n\r\n");
            var bytes = new List<byte>(Encoding.UTF8.GetBytes(head.ToString()));
            bytes.AddRange(body);
            return bytes.ToArray();
        }
    }

    public class HttpResponse
    {
        private readonly HttpResponseReader _reader;
        private readonly Dictionary<string, string> _headers;

        internal HttpResponse(HttpResponseReader reader, Dictionary<string, string> headers)
        {
            _reader = reader;
            _headers = headers;
        }

        /// <summary>
        /// 读取响应体文本
        /// </summary>
        public async Task<string> GetBodyAsync()
        {
            var body = new List<byte>();
            if (_headers.TryGetValue("transfer-encoding", out var encoding) && encoding.Contains("chunked"))
            {
                int size;
                while ((size = Convert.ToInt32((await _reader.ReadLineAsync()).Split(';')[0].Trim(), 16)) > 0)
                {
                    body.AddRange(await _reader.ReadBytesAsync(size));
                    await _reader.ReadLineAsync();
                }
                while ((await _reader.ReadLineAsync()).Length > 0) { }
            }
            else if (_headers.TryGetValue("content-length", out var length))
            {
                body.AddRange(await _reader.ReadBytesAsync(int.Parse(length)));
            }
            return Encoding.UTF8.GetString(body.ToArray());
        }
    }

    /// <summary>
    /// 一次请求的结果；释放后链路才可发下一个请求
    /// </summary>
    public sealed class HttpResponseResult : IDisposable
    {
        private SemaphoreSlim _gate;

        internal HttpResponseResult(HttpResponse response, SemaphoreSlim gate)
        {
            Response = response;
            _gate = gate;
        }

        public HttpResponse Response { get; }

        public void Dispose()
        {
            Interlocked.Exchange(ref _gate, null)?.Release();
        }
    }

    public class HttpClient : TcpClient
    {
        private readonly SemaphoreSlim _requestGate = new SemaphoreSlim(1, 1);

        protected override bool ReceiveLoop => false;

        public async Task<HttpResponseResult> RequestAsync(HttpRequest request, CancellationToken token)
        {
            await _requestGate.WaitAsync(token);
            try
            {
                await SendAsync(request.Build());
                var reader = new HttpResponseReader(Stream, token);
                var status = await reader.ReadLineAsync();
                if (!status.StartsWith("HTTP/1."))
                    throw new IOException($"响应格式错误: {status}");
                var headers = new Dictionary<string, string>();
                string line;
                while ((line = await reader.ReadLineAsync()).Length > 0)
                {
                    var index = line.IndexOf(':');
                    headers[line.Substring(0, index).Trim().ToLowerInvariant()] = line.Substring(index + 1).Trim();
                }
                return new HttpResponseResult(new HttpResponse(reader, headers), _requestGate);
            }
            catch (Exception ex)
            {
                _requestGate.Release();
                if (ex is IOException)
                    await OnClosedAsync(ex.Message);
                throw;
            }
        }
    }

    internal class HttpResponseReader
    {
        private readonly Stream _stream;
        private readonly CancellationToken _token;
        private readonly byte[] _buffer = new byte[8192];
        private int _position;
        private int _length;

        internal HttpResponseReader(Stream stream, CancellationToken token)
        {
            _stream = stream;
            _token = token;
        }

        private async Task<byte> ReadByteAsync()
        {
            if (_position == _length)
            {
                _length = await _stream.ReadAsync(_buffer, 0, _buffer.Length, _token);
                _position = 0;
                if (_length == 0)
                    throw new IOException("远程主机已断开");
            }
            return _buffer[_position++];
        }

        internal async Task<string> ReadLineAsync()
        {
            var line = new List<byte>();
            byte b;
            while ((b = await ReadByteAsync()) != '\n')
            {
                if (b != '\r')
                    line.Add(b);
            }
            return Encoding.UTF8.GetString(line.ToArray());
        }

        internal async Task<byte[]> ReadBytesAsync(int count)
        {
            var bytes = new byte[count];
            for (int i = 0; i < count; i++)
                bytes[i] = await ReadByteAsync();
            return bytes;
        }
    }
}

// A stand-in for the maker's REST services (SHD, PMS2WEB, LOGS, ShortUrl and the Lordalia API), which can't be had
// here: an in-memory REST store on HttpListener. POST and PUT keep the JSON body under the request's path, GET answers
// it, DELETE removes it; what is missing answers 404 with {"Message":"…"}. It prints each request with its headers.
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Net;
using System.Text;

namespace Stubs
{
    public class ApiStandIn
    {
        readonly HttpListener _listener = new HttpListener();
        readonly ConcurrentDictionary<string, string> _store = new ConcurrentDictionary<string, string>();

        // The headers of the last request received for each path
        public ConcurrentDictionary<string, NameValueCollection> Headers { get; } = new ConcurrentDictionary<string, NameValueCollection>();

        public ApiStandIn(string pPrefix)
        {
            _listener.Prefixes.Add(pPrefix);
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext _context;
                    try
                    {
                        _context = await _listener.GetContextAsync();
                    }
                    catch (Exception) when (!_listener.IsListening)
                    {
                        return;
                    }
                    Answer(_context);
                }
            });
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Answer(HttpListenerContext pContext)
        {
            HttpListenerRequest _request = pContext.Request;
            string _path = _request.Url.AbsolutePath;
            Headers[_path] = _request.Headers;
            Console.WriteLine(_request.HttpMethod + " " + _path + " | " + string.Join(" | ", _request.Headers.AllKeys.Select(pKey => pKey + ": " + _request.Headers[pKey])));

            string _body;
            using (StreamReader _reader = new StreamReader(_request.InputStream, Encoding.UTF8))
            {
                _body = _reader.ReadToEnd();
            }

            int _status = 200;
            string _answer;
            switch (_request.HttpMethod)
            {
                case "POST":
                case "PUT":
                    _store[_path] = _body;
                    _answer = _body;
                    break;
                case "GET":
                    if (!_store.TryGetValue(_path, out _answer))
                    {
                        _status = 404;
                    }
                    break;
                case "DELETE":
                    _status = _store.TryRemove(_path, out _) ? 204 : 404;
                    _answer = null;
                    break;
                default:
                    _status = 405;
                    _answer = null;
                    break;
            }

            if (_status == 404)
            {
                _answer = "{\"Message\":\"Nothing is kept at " + _path + "\"}";
            }

            pContext.Response.StatusCode = _status;
            if (_answer != null)
            {
                byte[] _bytes = Encoding.UTF8.GetBytes(_answer);
                pContext.Response.ContentType = "application/json; charset=utf-8";
                pContext.Response.OutputStream.Write(_bytes, 0, _bytes.Length);
            }
            pContext.Response.Close();
        }
    }
}

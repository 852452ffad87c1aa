// Stand-in for the maker's HTTP client library that src/RobApi2/Internal/RwsTransport.cs calls.
// It sends real HTTP requests with HttpWebRequest; only the members RwsTransport uses are here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace DRAVEVIO.Robotics.Paint.Net.Http
{
    /// <summary>
    /// One request: its URL, method, timeout and the form parameters sent with POST and PUT.
    /// </summary>
    public class HttpRequest
    {
        private readonly List<KeyValuePair<string, string>> _parameters = new List<KeyValuePair<string, string>>();

        public HttpRequest(string url, string method, int timeout)
        {
            Url = url;
            Method = method;
            Timeout = timeout;
        }

        public string Url { get; private set; }

        public string Method { get; private set; }

        public int Timeout { get; private set; }

        public void AddParameter(string name, string value)
        {
            _parameters.Add(new KeyValuePair<string, string>(name, value));
        }

        internal string FormBody()
        {
            return string.Join("&", _parameters.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value ?? string.Empty)));
        }
    }

    /// <summary>
    /// Thrown when the web service answers that it is not working (503 Service Unavailable).
    /// </summary>
    public class RobApiNotWorkingException : Exception
    {
        public RobApiNotWorkingException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Sends requests with the user's credentials and keeps the session cookies of this client.
    /// </summary>
    public class RobHttpClient
    {
        private string _user;
        private string _password;
        private CookieContainer _cookies = new CookieContainer();
        private Uri _lastUri;

        public RobHttpClient(string user, string password)
        {
            SetUserAndPassword(user, password);
        }

        public void SetUserAndPassword(string user, string password)
        {
            _user = user;
            _password = password;
        }

        public void ClearCookieManager()
        {
            _cookies = new CookieContainer();
        }

        public KeyValuePair<string, string> GetCookiePair(string name)
        {
            if (_lastUri != null)
            {
                foreach (Cookie cookie in _cookies.GetCookies(_lastUri))
                {
                    if (cookie.Name == name)
                    {
                        return new KeyValuePair<string, string>(cookie.Name, cookie.Value);
                    }
                }
            }
            return default(KeyValuePair<string, string>);
        }

        /// <summary>
        /// An error status comes back as the response; a failed connection throws.
        /// </summary>
        public HttpWebResponse GetResponse(HttpRequest request)
        {
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(request.Url);
            webRequest.Method = request.Method;
            webRequest.Timeout = request.Timeout;
            webRequest.KeepAlive = false;
            webRequest.CookieContainer = _cookies;
            webRequest.Credentials = new NetworkCredential(_user, _password);
            webRequest.PreAuthenticate = true;
            _lastUri = webRequest.RequestUri;
            if (request.Method == "POST" || request.Method == "PUT")
            {
                byte[] body = Encoding.UTF8.GetBytes(request.FormBody());
                webRequest.ContentType = "application/x-www-form-urlencoded";
                webRequest.ContentLength = body.Length;
                using (Stream stream = webRequest.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
            }
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)webRequest.GetResponse();
            }
            catch (WebException ex) when (ex.Status == WebExceptionStatus.ProtocolError && ex.Response != null)
            {
                response = (HttpWebResponse)ex.Response;
            }
            if (response.StatusCode == HttpStatusCode.ServiceUnavailable)
            {
                response.Dispose();
                throw new RobApiNotWorkingException("The web service is not working: " + request.Url);
            }
            return response;
        }
    }
}

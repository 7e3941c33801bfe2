/*
 * Serves the API on two HttpListener ports, each with an accept thread that starts one more thread
 * per request. For each request, process redirects plain HTTP when ForceSSL is set, then checks
 * Basic credentials against the configured users, then offers the request to CustomRequestProcess.
 * Config must run before Start, since listen and process both read _config.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;

namespace WebGateway
{
    /// <summary>
    /// HTTP (HttpPort) and HTTPS (SslPort) front of the API. Every request needs HTTP Basic
    /// credentials of a configured user and is handed to CustomRequestProcess on its own thread;
    /// a request that no handler takes gets 404. While ForceSSL is on, plain HTTP is redirected
    /// to the HTTPS port.
    /// </summary>
    public class WebService
    {
        /// <summary>
        /// A handler returns true when it has written the response; false makes process answer 404.
        /// </summary>
        public delegate bool WebServiceCustomRequestEventHandler(WebServiceGatewayContex webContext);

        public event WebServiceCustomRequestEventHandler CustomRequestProcess;

        private WebServiceConfig _config;
        private HttpListener _httpListener;
        private HttpListener _sslListener;

        public void Config(WebServiceConfig config)
        {
            _config = config;
        }

        public void Start()
        {
            // A port that cannot be opened leaves its field null while the other port still
            // serves.
            _httpListener = listen("http", _config.HttpPort, false);
            _sslListener = listen("https", _config.SslPort, true);
        }

        public void Stop()
        {
            // Closing a listener makes its pending GetContext throw and IsListening false, which
            // ends that accept thread.
            foreach (HttpListener listener in new[] { _httpListener, _sslListener })
            {
                try
                {
                    if (listener != null)
                        listener.Close();
                }
                catch
                {
                }
            }
            _httpListener = null;
            _sslListener = null;
        }

        private HttpListener listen(string scheme, int port, bool secure)
        {
            HttpListener listener = new HttpListener();
            try
            {
                listener.Prefixes.Add(scheme + "://*:" + port + "/");
                listener.Start();
            }
            catch (Exception e)
            {
                SystemLogger.Logger.Instance.WriteToLog(new SystemLogger.LogEntry()
                {
                    Domain = "WebService",
                    Level = SystemLogger.Logger.LogLevel.Error,
                    Description = "Cannot listen on " + scheme + " port " + port + ": " + e.Message
                });
                return null;
            }

            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    // Errors of a single accept are swallowed so the loop goes on until the
                    // listener stops.
                    try
                    {
                        HttpListenerContext context = listener.GetContext();
                        new Thread(() => process(context, secure)).Start();
                    }
                    catch
                    {
                    }
                }
            }).Start();
            return listener;
        }

        private void process(HttpListenerContext context, bool secure)
        {
            try
            {
                if (_config.ForceSSL && !secure)
                {
                    context.Response.Redirect("https://" + context.Request.Url.Host + ":" + _config.SslPort + context.Request.RawUrl);
                    return;
                }

                WebServiceUser user = authenticate(context.Request.Headers["Authorization"]);
                if (user == null)
                {
                    context.Response.StatusCode = 401;
                    // Asks the client to retry with Basic credentials.
                    context.Response.AddHeader("WWW-Authenticate", "Basic");
                    return;
                }

                var handler = CustomRequestProcess;
                if (handler == null || !handler(new WebServiceGatewayContex(context, user)))
                {
                    context.Response.StatusCode = 404;
                }
            }
            catch
            {
            }
            finally
            {
                try
                {
                    // Closing here sends whatever was written, on every path: redirect, 401, 404,
                    // handled request or error.
                    context.Response.Close();
                }
                catch
                {
                }
            }
        }

        private WebServiceUser authenticate(string authorization)
        {
            if (authorization == null || !authorization.StartsWith("Basic "))
                return null;
            string credentials;
            try
            {
                credentials = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6).Trim()));
            }
            catch (FormatException)
            {
                return null;
            }
            // The name ends at the first colon, so "admin:a:b" gives name "admin" and password
            // "a:b"; text with no colon is refused.
            int colon = credentials.IndexOf(':');
            if (colon < 0)
                return null;
            string name = credentials.Substring(0, colon);
            // Only the hash of the given password is compared with the stored Password, which
            // holds the same kind of hash.
            string hash = WebUtility.GenerateHashString(credentials.Substring(colon + 1));
            return _config.Users.Find(u => u.Username == name && u.Password == hash);
        }
    }
}

using System.Net;

namespace WebGateway
{
    /// <summary>
    /// One signed-in request, as the request handlers see it.
    /// </summary>
    public class WebServiceGatewayContex
    {
        private readonly string[] _levels;

        public HttpListenerContext Context { get; private set; }
        public WebServiceUser User { get; private set; }

        public WebServiceGatewayContex(HttpListenerContext context, WebServiceUser user)
        {
            Context = context;
            User = user;
            _levels = context.Request.RawUrl.TrimStart('/').Split('/');
        }

        /// <summary>
        /// The n-th segment of the raw URL, level 0 being the first ("Api"); "" past the end.
        /// </summary>
        public string getUrlLevel(int level)
        {
            return level < _levels.Length ? _levels[level] : "";
        }

        public bool IsGetMethod()
        {
            return Context.Request.HttpMethod == "GET";
        }

        public bool IsPostMethod()
        {
            return Context.Request.HttpMethod == "POST";
        }
    }
}

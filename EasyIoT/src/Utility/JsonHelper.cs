using Newtonsoft.Json;

namespace EasyIoT.Utility
{
    public static class JsonHelper
    {
        /// <summary>
        /// The answer of most API calls: {"response":"value"}, the value JSON-escaped.
        /// </summary>
        public static string GetSimpleResponse(string value)
        {
            return "{\"response\":" + JsonConvert.ToString(value) + "}";
        }
    }
}

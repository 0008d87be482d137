// Stand-in for the maker's API client: the HTTP layer under PublicAPI. Each call is a real HTTP
// request to http://{Domain}{route}?args (routes and header names in Routes.cs); the answer is
// JSON, and a non-2xx status or a connection failure throws APIException.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace API.Base
{
    public class RequestData
    {
        public int StatusCode { get; set; }
        public Uri Uri { get; set; }
        public event Action<RequestData, SuccessResponse> SuccessResponseCallback;
        public event Action<RequestData, ErrorResponse> ErrorResponseCallback;

        internal void Succeeded(string content) => SuccessResponseCallback?.Invoke(this, new SuccessResponse { Content = content });
        internal void Failed(Exception e) => ErrorResponseCallback?.Invoke(this, new ErrorResponse { Exception = e });
    }

    public class SuccessResponse
    {
        public string Content { get; set; }
    }

    public class ErrorResponse
    {
        public Exception Exception { get; set; }
    }

    public class APIException : Exception
    {
        public int StatusCode { get; }

        public APIException(int statusCode, string message, Exception inner) : base(message, inner)
        {
            StatusCode = statusCode;
        }
    }

    public class CustomAPI
    {
        public static event Action<RequestData, WebRequest> RequestCreated;

        public string Domain { get; set; } = Routes.DefaultDomain;
        public string AccessToken { get; set; }
        public string LongTermToken { get; set; }
        public string HWid { get; set; }
        public string PId { get; set; }
        public string Language { get; set; }
        public string UserAgent { get; set; }

        protected Task<T> Get<T>(string route, params object[] args) => Send<T>("GET", route, args);

        protected Task<T> Post<T>(string route, params object[] args) => Send<T>("POST", route, args);

        // args are name/value pairs; null values are left out of the query string.
        async Task<T> Send<T>(string method, string route, object[] args)
        {
            var query = new StringBuilder();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i + 1] == null)
                    continue;
                query.Append(query.Length == 0 ? "?" : "&").Append(args[i]).Append('=').Append(Uri.EscapeDataString(Format(args[i + 1])));
            }

            var data = new RequestData();
            string body;
            try
            {
                data.Uri = new Uri("http://" + Domain + route + query);
                var request = (HttpWebRequest)WebRequest.Create(data.Uri);
                request.Method = method;
                request.UserAgent = UserAgent;
                SetHeader(request, Routes.AccessTokenHeader, AccessToken);
                SetHeader(request, Routes.LongTermTokenHeader, LongTermToken);
                SetHeader(request, Routes.HWidHeader, HWid);
                SetHeader(request, Routes.PIdHeader, PId);
                SetHeader(request, Routes.LanguageHeader, Language);
                if (method == "POST")
                    request.ContentLength = 0;

                RequestCreated?.Invoke(data, request);

                using (var response = (HttpWebResponse)await request.GetResponseAsync())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    data.StatusCode = (int)response.StatusCode;
                    body = await reader.ReadToEndAsync();
                }
            }
            catch (Exception e)
            {
                using (var response = (e as WebException)?.Response as HttpWebResponse)
                    data.StatusCode = response == null ? 0 : (int)response.StatusCode;
                data.Failed(e);
                throw new APIException(data.StatusCode, e.Message, e);
            }

            data.Succeeded(body);
            return JsonConvert.DeserializeObject<T>(body);
        }

        static string Format(object value)
        {
            if (value is bool b)
                return b ? "true" : "false";
            return value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value.ToString();
        }

        static void SetHeader(WebRequest request, string name, string value)
        {
            if (!string.IsNullOrEmpty(value))
                request.Headers[name] = value;
        }
    }
}

using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using MessageNotificationRelayService.Lib;

namespace MessageNotificationRelayService.HttpHandling
{
    /// <summary>
    /// Sends the notification requests; one instance is shared by all HTTP worker tasks.
    /// </summary>
    public class HttpFunctions
    {
        /// <summary>
        /// HttpClient is safe to share between tasks; the credentials go on each request instead.
        /// </summary>
        private static readonly HttpClient OHttpClient = new HttpClient();

        private readonly ILogging _log;

        /// <summary>
        /// Put in front of an address that has no scheme, for example "https".
        /// </summary>
        private readonly string _protocol;

        /// <summary>
        /// With both set, each request carries HTTP basic authentication.
        /// </summary>
        public string Login;
        public string Pw;

        public class ErrorArgs : EventArgs
        {
            public string Message;
        }

        /// <summary>
        /// Raised with the reason when a request gets no answer or an error status.
        /// </summary>
        public event Action<HttpFunctions, ErrorArgs> ErrorEvent;

        public HttpFunctions(ILogging pLog, string pProtocol)
        {
            _log = pLog;
            _protocol = pProtocol;
        }

        /// <summary>
        /// Sends the request, waits for it and returns what the server answered.
        /// </summary>
        public ResponseEvent DoWebRequest(string pUrl, HttpMethod pMethod)
        {
            if (!pUrl.Contains("://"))
            {
                pUrl = $"{_protocol}://{pUrl}";
            }
            _log.Debug($"[debug] {pMethod} request to {pUrl}");

            var oResponse = new ResponseEvent();
            try
            {
                using (var oRequest = new HttpRequestMessage(new System.Net.Http.HttpMethod(pMethod.ToString()), pUrl))
                {
                    if (!string.IsNullOrEmpty(Login) && !string.IsNullOrEmpty(Pw))
                    {
                        oRequest.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                            Convert.ToBase64String(Encoding.UTF8.GetBytes($"{Login}:{Pw}")));
                    }
                    using (var oHttpResponse = OHttpClient.Send(oRequest))
                    {
                        oResponse.StatusCode = (int)oHttpResponse.StatusCode;
                        oResponse.ResponseText = oHttpResponse.Content.ReadAsStringAsync().Result;
                        if (!oHttpResponse.IsSuccessStatusCode)
                        {
                            RaiseError($"{pUrl} answered {oResponse.StatusCode} {oHttpResponse.ReasonPhrase}");
                        }
                    }
                }
            }
            catch (Exception oException)
            {
                RaiseError($"{pUrl} failed: {oException.Message}");
            }
            return oResponse;
        }

        private void RaiseError(string pMessage)
        {
            ErrorEvent?.Invoke(this, new ErrorArgs { Message = pMessage });
        }
    }
}

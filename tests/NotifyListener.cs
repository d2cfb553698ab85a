/*
 * Runs an HTTP server on a free loopback port for a test. A background loop takes one request at a
 * time, reads the user name from its basic Authorization header, stores it with the caller and
 * data query values, and answers with StatusCode. A test can change StatusCode between requests,
 * and Requests returns a copy taken under the same lock the loop writes under.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace MessageNotificationRelayService.Tests
{
    /// <summary>
    /// The notification server of a test: records each request as "user|caller|data" and answers
    /// with StatusCode.
    /// </summary>
    internal class NotifyListener : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<string> _requests = new List<string>();
        internal readonly string Url = $"http://127.0.0.1:{FreePort()}/sms/restService/sendAdjusterMsg";
        internal int StatusCode = 200;

        internal NotifyListener()
        {
            _listener.Prefixes.Add(Url.Substring(0, Url.IndexOf("/sms/") + 1));
            _listener.Start();
            Task.Run(() =>
            {
                while (_listener.IsListening)
                {
                    // GetContext blocks until a request arrives.
                    var oContext = _listener.GetContext();
                    // With no Authorization header the text after "Basic " is empty, so it decodes
                    // to an empty user name.
                    var strAuth = oContext.Request.Headers["Authorization"] ?? "Basic ";
                    var strUser = Encoding.UTF8.GetString(Convert.FromBase64String(strAuth.Substring(6))).Split(':')[0];
                    lock (_requests)
                    {
                        _requests.Add($"{strUser}|{oContext.Request.QueryString["caller"]}|{oContext.Request.QueryString["data"]}");
                    }
                    // StatusCode is read afresh for each request, so a change by the test affects
                    // the requests that follow it.
                    oContext.Response.StatusCode = StatusCode;
                    oContext.Response.Close();
                }
            });
        }

        internal List<string> Requests
        {
            get { lock (_requests) { return new List<string>(_requests); } }
        }

        internal static int FreePort()
        {
            // Port 0 lets the system pick a free port, which is read and then released for
            // HttpListener to bind.
            var oSocket = new TcpListener(IPAddress.Loopback, 0);
            oSocket.Start();
            int iPort = ((IPEndPoint)oSocket.LocalEndpoint).Port;
            oSocket.Stop();
            return iPort;
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}

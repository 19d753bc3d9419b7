/*
 * Serves the update-check JSON through HttpListener on a loopback port picked at construction.
 * Each request is counted and answered from the current ReleaseID, and the async accept loop
 * re-arms itself after each response until Dispose closes the listener.
 */
namespace SplashLibrary.Tests
{
    using System;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// A release-check server on 127.0.0.1 for the tests: it answers every request with the
    /// JSON {"releaseID": ReleaseID, "upgradeURL": UpgradeURL} and counts the requests.
    /// </summary>
    internal sealed class ReleaseServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private int requests;

        public ReleaseServer()
        {
            // Port 0 lets the OS pick a free port; the TcpListener is stopped at once so that
            // HttpListener can take that port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Url = string.Format("http://127.0.0.1:{0}/", ((IPEndPoint)free.LocalEndpoint).Port);
            free.Stop();

            listener.Prefixes.Add(Url);
            listener.Start();
            listener.BeginGetContext(OnRequest, null);
        }

        public string Url { get; private set; }

        public string UpgradeURL { get { return Url + "upgrade"; } }

        public string ReleaseID { get; set; }

        public int Requests { get { return requests; } }

        public void Dispose()
        {
            listener.Close();
        }

        private void OnRequest(IAsyncResult asyncResult)
        {
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(asyncResult);
            }
            catch (Exception)
            {
                return; // the listener was closed
            }
            // The callbacks run on pool threads while the test reads Requests, so the count is
            // updated atomically.
            Interlocked.Increment(ref requests);
            // Doubled braces are literal braces in string.Format, and both values are inserted
            // without escaping.
            byte[] body = Encoding.UTF8.GetBytes(string.Format("{{\"releaseID\": \"{0}\", \"upgradeURL\": \"{1}\"}}", ReleaseID, UpgradeURL));
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
            // Re-arms the accept loop; without this call the server would answer only its first
            // request.
            listener.BeginGetContext(OnRequest, null);
        }
    }
}

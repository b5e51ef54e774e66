// Stand-in for the web host library, which can't be had: an HttpListener that serves the files
// of the www root and the server's current status as JSON at /status.
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace iChen.Persistence.Web
{
    /// <summary>What the server reports about itself; Controllers and Clients are keyed by "ip:port".</summary>
    public class ServerStatus
    {
        public DateTime? Started { get; set; }
        public ushort? Port { get; set; }
        public ushort? OpenProtocol { get; set; }
        public bool IsRunning { get; set; }
        public string Version { get; set; }
        public IDictionary<string, string> Controllers { get; } = new ConcurrentDictionary<string, string>();
        public IDictionary<string, string> Clients { get; } = new ConcurrentDictionary<string, string>();
    }

    public static class Host
    {
        private const string StatusPath = "/status";

        public static ServerStatus CurrentStatus { get; } = new ServerStatus();

        /// <summary>Cloud logging is not available here; it serves the same as the other overload.</summary>
        public static IDisposable StartOWIN(string cloudLogAccount, string cloudLogKey, string schema, ushort version, string url, string wwwRoot, string terminalConfigFile, int timeout) =>
            Start(url, wwwRoot);

        /// <summary>
        /// Listens at the URL (such as "http://*:5757/") until the returned listener is disposed.
        /// Throws TargetInvocationException around the HttpListenerException when it can't listen.
        /// </summary>
        public static IDisposable StartOWIN(string schema, ushort version, string url, string wwwRoot, string terminalConfigFile, string serverLogsPath, int timeout) =>
            Start(url, wwwRoot);

        private static IDisposable Start(string url, string wwwRoot)
        {
            var root = FindRoot(wwwRoot);
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            try {
                listener.Start();
            } catch (HttpListenerException ex) {
                listener.Close();
                throw new TargetInvocationException(ex);
            } catch (SocketException ex) {
                listener.Close();
                throw new TargetInvocationException(new HttpListenerException(ex.ErrorCode, ex.Message));
            }

            Task.Run(async () => {
                while (listener.IsListening) {
                    HttpListenerContext context;
                    try {
                        context = await listener.GetContextAsync().ConfigureAwait(false);
                    } catch (Exception) {
                        break;  // closed
                    }
                    _ = Task.Run(() => Serve(context, root));
                }
            });
            return listener;
        }

        /// <summary>Windows-style relative roots (.\www) are taken from the working folder, else beside the program.</summary>
        private static string FindRoot(string wwwRoot)
        {
            var path = (string.IsNullOrWhiteSpace(wwwRoot) ? "www" : wwwRoot).Replace('\\', Path.DirectorySeparatorChar);
            if (!Path.IsPathRooted(path) && !Directory.Exists(path)) path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        }

        private static void Serve(HttpListenerContext context, string root)
        {
            var response = context.Response;
            try {
                var method = context.Request.HttpMethod;
                var path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);

                if (method != "GET" && method != "HEAD") {
                    response.StatusCode = 405;
                } else if (path.TrimEnd('/') == StatusPath) {
                    Send(response, method, "application/json", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(CurrentStatus)));
                } else {
                    var file = Path.GetFullPath(Path.Combine(root, path.TrimStart('/').Replace('/', Path.DirectorySeparatorChar)));
                    if (Directory.Exists(file)) file = Path.Combine(file, "index.html");

                    if (file.StartsWith(root) && File.Exists(file))
                        Send(response, method, ContentType(file), File.ReadAllBytes(file));
                    else
                        response.StatusCode = 404;
                }
            } catch (Exception) {
                try { response.StatusCode = 500; } catch { }
            } finally {
                try { response.Close(); } catch { }
            }
        }

        private static void Send(HttpListenerResponse response, string method, string contentType, byte[] body)
        {
            response.ContentType = contentType;
            response.ContentLength64 = body.Length;
            if (method == "GET") response.OutputStream.Write(body, 0, body.Length);
        }

        private static readonly Dictionary<string, string> ContentTypes = new Dictionary<string, string> {
            [".html"] = "text/html; charset=utf-8", [".htm"] = "text/html; charset=utf-8", [".txt"] = "text/plain; charset=utf-8",
            [".js"] = "application/javascript", [".json"] = "application/json", [".css"] = "text/css",
            [".png"] = "image/png", [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg", [".gif"] = "image/gif",
            [".svg"] = "image/svg+xml", [".ico"] = "image/x-icon",
        };

        private static string ContentType(string file) =>
            ContentTypes.TryGetValue(Path.GetExtension(file).ToLowerInvariant(), out var type) ? type : "application/octet-stream";
    }
}

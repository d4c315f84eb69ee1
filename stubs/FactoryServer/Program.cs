// Stand-in for the factory server, which cannot be had here. Serves on 127.0.0.1 only:
//   GET /health -> 200, GET /admin/ -> a small page,
//   POST /admin/login (form fields user, password) -> 200 with a fresh token, else 401.
// Usage: FactoryServer.exe <port> <adminId> <password>
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;

namespace FactoryServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Start(int.Parse(args[0]), args[1], args[2]);
            Console.WriteLine("Factory stand-in on http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Starts serving on a background thread and returns the listener.</summary>
        public static HttpListener Start(int port, string adminId, string password)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); }
                    catch (Exception) { return; }
                    Answer(ctx, adminId, password);
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static void Answer(HttpListenerContext ctx, string adminId, string password)
        {
            string path = ctx.Request.Url.AbsolutePath;
            int status = 404;
            string body = "";
            if (ctx.Request.HttpMethod == "GET" && path == "/health")
            {
                status = 200;
                body = "ok";
            }
            else if (ctx.Request.HttpMethod == "GET" && path == "/admin/")
            {
                status = 200;
                body = "<html><body><h1>Factory admin (stand-in)</h1></body></html>";
            }
            else if (ctx.Request.HttpMethod == "POST" && path == "/admin/login")
            {
                string form;
                using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                    form = reader.ReadToEnd();
                var fields = HttpUtility.ParseQueryString(form);
                if (fields["user"] == adminId && fields["password"] == password)
                {
                    status = 200;
                    body = Guid.NewGuid().ToString("N");
                }
                else
                {
                    status = 401;
                }
            }
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            ctx.Response.StatusCode = status;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
    }
}

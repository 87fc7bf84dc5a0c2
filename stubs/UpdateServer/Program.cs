// Stand-in for the maker's update service, for running the DMan taskbar on one machine. It answers
// GET /version, /releasenotes and /installer?product=NAME from a file of
// "product|version|release notes address|installer address" lines, read anew on every call.
// Usage: mono UpdateServer.exe [port] [products file]
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace UpdateServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8091;
            string file = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "products.txt"));
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{port}/");
            listener.Start();
            Console.WriteLine($"Update service stand-in on http://localhost:{port}/ with {file}");
            string[] answers = { "version", "releasenotes", "installer" };
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                int field = Array.IndexOf(answers, context.Request.Url.AbsolutePath.Trim('/')) + 1;
                string[] product = File.ReadAllLines(file).Select(line => line.Split('|'))
                    .FirstOrDefault(parts => parts.Length == 4 && parts[0] == context.Request.QueryString["product"]);
                context.Response.StatusCode = field > 0 && product != null ? 200 : 404;
                byte[] body = Encoding.UTF8.GetBytes(field > 0 && product != null ? product[field] : string.Empty);
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }
}

// Stand-in for a Flow server, for running DMan on one machine: answers
// IRemotePreferences.GetPreferenceKeys at http://localhost:{port}/services/RemotePreferences.svc from
// a preferences file of key=value lines (read anew on every call), and GET /blade/serial/check,
// which always refuses because no serial is checked here; any other page answers "{}".
// Usage: mono FlowServer.exe [port] [preferences file]
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Text;
using System.Threading;
using ReaderUtils;

namespace FlowServer
{
    /// <summary>
    /// The real Flow server's behaviour is not known here, so this stub's differences from it
    /// cannot be stated with certainty.
    /// </summary>
    [ServiceContract]
    public interface IRemotePreferences
    {
        [OperationContract]
        FlowRemotePreferences.RemotePreferenceItem[] GetPreferenceKeys();
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class RemotePreferences : IRemotePreferences
    {
        private readonly string file;

        public RemotePreferences(string file)
        {
            this.file = file;
        }

        public FlowRemotePreferences.RemotePreferenceItem[] GetPreferenceKeys()
        {
            return File.ReadAllLines(file)
                .Select(line => line.Trim())
                .Where(line => line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                .Select(line => new FlowRemotePreferences.RemotePreferenceItem { Key = line.Substring(0, line.IndexOf('=')).Trim(), Value = line.Substring(line.IndexOf('=') + 1).Trim() })
                .ToArray();
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8090;
            string file = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "preferences.txt"));
            var host = new ServiceHost(new RemotePreferences(file), new Uri($"http://localhost:{port}/services/"));
            host.AddServiceEndpoint(typeof(IRemotePreferences), new BasicHttpBinding(), "RemotePreferences.svc");
            host.Open();

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://*:{port}/");
            listener.Start();
            Console.WriteLine($"Flow server stand-in on http://localhost:{port}/ with {file}");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                byte[] body = Encoding.UTF8.GetBytes(context.Request.Url.AbsolutePath == "/blade/serial/check"
                    ? "{\"valid\":false,\"message\":\"no serial is checked by this stand-in\"}" : "{}");
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }
}

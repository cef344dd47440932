// Stand-in for the Application Insights ingestion service, which cannot be reached from here.
// It listens on the prefix given as its one argument (for example http://127.0.0.1:8765/),
// accepts POST /v2/track, prints every telemetry item it receives and reports all of them accepted.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;

namespace IngestionStub
{
    class Program
    {
        static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("Ingestion stand-in listening on " + args[0]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;
                if (request.HttpMethod == "POST" && request.Url.AbsolutePath == "/v2/track")
                {
                    // The body holds one JSON object a line, gzipped when the header says so.
                    Stream body = request.InputStream;
                    if (request.Headers["Content-Encoding"] == "gzip")
                    {
                        body = new GZipStream(body, CompressionMode.Decompress);
                    }
                    string[] items = new StreamReader(body).ReadToEnd().Split('\n')
                        .Select(line => line.Trim()).Where(line => line.Length > 0).ToArray();
                    foreach (string item in items)
                    {
                        Console.WriteLine(item);
                    }
                    byte[] answer = Encoding.UTF8.GetBytes("{\"itemsReceived\":" + items.Length + ",\"itemsAccepted\":" + items.Length + ",\"errors\":[]}");
                    response.ContentType = "application/json";
                    response.OutputStream.Write(answer, 0, answer.Length);
                }
                else
                {
                    response.StatusCode = 404;
                }
                response.Close();
            }
        }
    }
}

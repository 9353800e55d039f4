// Stand-in for the API gateway (the OpenAI-compatible server that ZenveRa configures tools for),
// which cannot be reached from here. It is not the real gateway: it only answers GET /v1/models,
// with the models it was started with, to the one API key it was started with.
using System;
using System.Linq;
using System.Net;
using System.Text;

namespace ZenveRa.Stubs
{
    public class Gateway
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string apiKey;
        private readonly string[] models;

        public Gateway(int port, string apiKey, string[] models)
        {
            this.apiKey = apiKey;
            this.models = models;
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: Gateway.exe <port> <api-key> [model ...]");
                return;
            }
            var gateway = new Gateway(int.Parse(args[0]), args[1], args.Skip(2).ToArray());
            gateway.Start();
            Console.WriteLine($"Gateway stand-in listening on http://127.0.0.1:{args[0]}/v1");
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            listener.BeginGetContext(OnRequest, null);
        }

        public void Stop()
        {
            listener.Close();
        }

        private void OnRequest(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
                listener.BeginGetContext(OnRequest, null);
            }
            catch (Exception)
            {
                return; // the listener was stopped
            }
            Answer(context);
        }

        private void Answer(HttpListenerContext context)
        {
            var response = context.Response;
            string body;
            if (context.Request.HttpMethod != "GET" || context.Request.Url.AbsolutePath != "/v1/models")
            {
                response.StatusCode = 404;
                body = "{\"error\":{\"message\":\"Not found\"}}";
            }
            else if (context.Request.Headers["Authorization"] != "Bearer " + apiKey)
            {
                response.StatusCode = 401;
                body = "{\"error\":{\"message\":\"Invalid API key\"}}";
            }
            else
            {
                response.StatusCode = 200;
                body = "{\"object\":\"list\",\"data\":["
                    + string.Join(",", models.Select(m => "{\"id\":\"" + m.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\",\"object\":\"model\"}"))
                    + "]}";
            }
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            response.ContentType = "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}

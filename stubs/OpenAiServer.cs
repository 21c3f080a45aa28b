// Stand-in for an OpenAI-compatible server (a language model is not rebuilt): an HttpListener on loopback
// that serves one model. GET /v1/models lists it; POST /v1/chat/completions answers a chat.completion whose
// assistant message repeats the last user message. Unknown model: 404; wrong Bearer token (when started
// with an API key): 401. Start: new OpenAiServer(port, "model", apiKey).Start(); BaseUrl is its base URL.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace StandIns
{
    public class OpenAiServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _model;
        private readonly string _apiKey;

        public OpenAiServer(int port, string model, string apiKey = null)
        {
            _model = model;
            _apiKey = apiKey;
            BaseUrl = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(BaseUrl + "/");
        }

        public string BaseUrl { get; }

        public OpenAiServer Start()
        {
            _listener.Start();
            Task.Run(Loop);
            return this;
        }

        private async Task Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    // Requests are handled one at a time on this loop, so a slow request holds up
                    // the next one.
                    Handle(context);
                }
                catch (Exception ex)
                {
                    // A body that does not parse as JSON, or any other throw from Handle, is
                    // answered with 400 and the exception's message.
                    Reply(context, 400, new JObject { ["error"] = new JObject { ["message"] = ex.Message } });
                }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            if (_apiKey != null && request.Headers["Authorization"] != "Bearer " + _apiKey)
            {
                Reply(context, 401, Error("invalid api key"));
                return;
            }
            string path = request.Url.AbsolutePath.TrimEnd('/');
            if (request.HttpMethod == "GET" && path == "/v1/models")
            {
                Reply(context, 200, new JObject
                {
                    ["object"] = "list",
                    ["data"] = new JArray(new JObject { ["id"] = _model, ["object"] = "model", ["owned_by"] = "stand-in" })
                });
                return;
            }
            if (request.HttpMethod != "POST" || path != "/v1/chat/completions")
            {
                Reply(context, 404, Error("not found: " + request.HttpMethod + " " + path));
                return;
            }
            JObject body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                body = JObject.Parse(reader.ReadToEnd());
            }
            string model = (string)body["model"];
            if (model != _model)
            {
                Reply(context, 404, Error("model '" + model + "' not found"));
                return;
            }
            var lastUser = ((JArray)body["messages"] ?? new JArray()).LastOrDefault(m => (string)m["role"] == "user");
            string answer = lastUser == null ? "" : (string)lastUser["content"];
            // Fields such as stream or temperature in the request are ignored: the reply is always
            // one complete chat.completion with no usage block, unlike the OpenAI API, which
            // streams server-sent events when stream is true.
            Reply(context, 200, new JObject
            {
                ["id"] = "chatcmpl-" + Guid.NewGuid().ToString("N"),
                ["object"] = "chat.completion",
                ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                ["model"] = _model,
                ["choices"] = new JArray(new JObject
                {
                    ["index"] = 0,
                    ["message"] = new JObject { ["role"] = "assistant", ["content"] = answer },
                    ["finish_reason"] = "stop"
                })
            });
        }

        private static JObject Error(string message)
        {
            return new JObject { ["error"] = new JObject { ["message"] = message } };
        }

        private static void Reply(HttpListenerContext context, int status, JObject json)
        {
            var bytes = Encoding.UTF8.GetBytes(json.ToString(Newtonsoft.Json.Formatting.None));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.OutputStream.Close();
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}

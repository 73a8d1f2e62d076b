// Stand-in for the Velvelin chat API, which cannot be reached from these machines. It speaks the
// wire that BrasaTorService speaks: POST /v1/chat/completions with a bearer key, answered as
// server-sent events, one word a chunk. The reply is made from the request: it names the model
// asked for and repeats the last user message.
//   dotnet run --project stubs/VelvelinServer -- --urls http://127.0.0.1:5005 --key test-key
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace VelvelinServer
{
    public record ChatMessage(string Role, string Content);

    public record ChatRequest(string Model, ChatMessage[] Messages, bool Stream);

    public static class Program
    {
        public static void Main(string[] args) => BuildApp(args).Run();

        /// <summary>
        /// Builds the app from the command line: --urls says where it listens, --key is the one API
        /// key it accepts.
        /// </summary>
        public static WebApplication BuildApp(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            var key = app.Configuration["key"];
            app.MapPost("/v1/chat/completions", context => CompleteAsync(context, key));
            return app;
        }

        private static async Task CompleteAsync(HttpContext context, string key)
        {
            if (string.IsNullOrEmpty(key) || context.Request.Headers.Authorization.ToString() != "Bearer " + key)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }

            ChatRequest request;
            try
            {
                request = await context.Request.ReadFromJsonAsync<ChatRequest>();
            }
            catch (JsonException)
            {
                request = null;
            }
            if (request?.Messages == null || request.Messages.Length == 0)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }

            var question = request.Messages.LastOrDefault(m => m.Role == "user")?.Content ?? "";
            var words = Words($"{request.Model} heard: {question}");
            var promptTokens = request.Messages.Sum(m => Words(m.Content).Length);
            var usage = new { prompt_tokens = promptTokens, completion_tokens = words.Length, total_tokens = promptTokens + words.Length };
            var id = "chatcmpl-" + Guid.NewGuid().ToString("N");
            var created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            context.Response.ContentType = "text/event-stream";
            for (var i = 0; i < words.Length; i++)
            {
                var chunk = new
                {
                    id,
                    @object = "chat.completion.chunk",
                    created,
                    choices = new[]
                    {
                        new
                        {
                            index = 0,
                            message = new { role = "assistant", content = words[i] + " " },
                            finish_reason = i == words.Length - 1 ? "stop" : null
                        }
                    },
                    usage
                };
                await context.Response.WriteAsync("data: " + JsonSerializer.Serialize(chunk) + "\n\n");
                await context.Response.Body.FlushAsync();
            }
            await context.Response.WriteAsync("data: [DONE]\n\n");
        }

        private static string[] Words(string text) =>
            (text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
    }
}

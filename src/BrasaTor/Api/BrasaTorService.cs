/*
 * Sends the chat to the configured endpoint as a streaming JSON POST with a bearer key, and
 * returns an async sequence of the reply's text pieces read from the event stream.
 * GetResponseAsync waits only for the response headers and checks the status, then hands the
 * still-open response to ReadEventsAsync, which owns it from then on. Settings are read from
 * AdvancedOptions.Instance on every call, so changed options apply to the next request.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BrasaTor.ChatGPT.Models;
using BrasaTor.Data.Models;
using BrasaTor.Options;
using Newtonsoft.Json;

namespace BrasaTor.Api
{
    /// <summary>
    /// Client of the Velvelin chat API: posts the chat and reads the reply as server-sent events,
    /// handing on each piece of text as it arrives.
    /// </summary>
    public class BrasaTorService : IAiService
    {
        private static readonly HttpClient Client = new HttpClient();

        public bool IsConfigured()
        {
            // Only the key counts here; an empty endpoint or model still reports configured.
            return !string.IsNullOrWhiteSpace(AdvancedOptions.Instance.ApiKey);
        }

        /// <summary>
        /// Messages without content, such as the assistant placeholder, are left out; a reply whose
        /// status is not a success throws HttpRequestException with the status code in its message.
        /// </summary>
        public async Task<IAsyncEnumerable<string>> GetResponseAsync(IEnumerable<Message> messages, CancellationToken cancellationToken = default)
        {
            var settings = AdvancedOptions.Instance;
            var body = new
            {
                model = settings.VelvelinModel,
                messages = messages
                    .Where(m => !string.IsNullOrEmpty(m.Content))
                    .Select(m => new ChatMessageModel(m.Role, m.Content))
                    .ToList(),
                stream = true
            };

            var request = new HttpRequestMessage(HttpMethod.Post, settings.ApiEndpoint)
            {
                Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.ApiKey);

            // ResponseHeadersRead returns once headers arrive, so the body can be read while it
            // streams instead of being buffered until the reply ends.
            var response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            // Nothing is read until the caller enumerates the result; the response is disposed by
            // the iterator, not here.
            return ReadEventsAsync(response, cancellationToken);
        }

        private static async IAsyncEnumerable<string> ReadEventsAsync(HttpResponseMessage response, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // Disposal runs when enumeration finishes, stops early or throws.
            using (response)
            using (var reader = new StreamReader(await response.Content.ReadAsStreamAsync()))
            {
                string line;
                while ((line = await reader.ReadLineAsync()) != null)
                {
                    // Cancellation is checked between lines, so a read already waiting on the
                    // network is not cut short by it.
                    cancellationToken.ThrowIfCancellationRequested();
                    // Blank separator lines and any non-data fields are skipped; only data lines
                    // carry payloads.
                    if (!line.StartsWith("data: "))
                        continue;

                    var data = line.Substring("data: ".Length);
                    // The [DONE] marker ends the sequence even if more lines follow.
                    if (data == "[DONE]")
                        yield break;

                    // A chunk without choices, message or content gives null and yields nothing;
                    // malformed JSON throws to the enumerating caller.
                    var content = JsonConvert.DeserializeObject<ResponseModel>(data)?.Choices?.FirstOrDefault()?.Message?.Content;
                    if (!string.IsNullOrEmpty(content))
                        yield return content;
                }
            }
        }
    }
}

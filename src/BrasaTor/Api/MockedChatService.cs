/*
 * Fakes an AI backend by streaming a fixed sentence one word at a time, waiting 100 ms before each
 * word, so callers can be exercised without a real service. GetResponseAsync returns the private
 * string stream without starting it. StreamResponse yields the same words wrapped as assistant
 * chat messages. IsValid reads the API key from the advanced options instance, while IsConfigured
 * ignores settings.
 */
using System.Collections.Generic;
using System.Threading;
using System.ComponentModel.Design;
using BrasaTor.Api;
using BrasaTor.ChatGPT.Models;
using BrasaTor.Data.Models;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Community.VisualStudio.Toolkit;
using BrasaTor.Options;

namespace BrasaTor.Api
{
    internal class MockedChatService : IAiService
    {
        /// <summary>
        /// Returns false when the key is null, empty or only whitespace.
        /// </summary>
        public bool IsValid()
        {
            var settings = AdvancedOptions.Instance;

            if (string.IsNullOrWhiteSpace(settings.ApiKey))
            {
                return false;
            }

            return true;
        }

        public async IAsyncEnumerable<ChatMessageModel> StreamResponse(IEnumerable<ChatMessageModel> messages, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            var response = "This is a test Velvelin output. I am a mock service that simulates AI responses. I can help you with your code!";
            // Splitting on spaces drops them, so a space is added back after each chunk; joined,
            // the output is the sentence plus one trailing space.
            var chunks = response.Split(' ');

            foreach (var chunk in chunks)
            {
                // If the token is cancelled during the delay, Task.Delay throws instead, so a
                // consumer may see either a quiet end or a cancellation exception.
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                await Task.Delay(100, cancellationToken);
                yield return new ChatMessageModel("assistant", chunk + " ");
            }
        }

        public async Task<IAsyncEnumerable<string>> GetResponseAsync(IEnumerable<Message> messages, CancellationToken cancellationToken = default)
        {
            // No await is needed here: the iterator body first runs when the caller enumerates it.
            return StreamResponseAsStrings(messages, cancellationToken);
        }

        private async IAsyncEnumerable<string> StreamResponseAsStrings(IEnumerable<Message> messages, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            var response = "This is a test Velvelin output. I am a mock service that simulates AI responses. I can help you with your code!";
            var chunks = response.Split(' ');

            foreach (var chunk in chunks)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                await Task.Delay(100, cancellationToken);
                yield return chunk + " ";
            }
        }

        public bool IsConfigured()
        {
            return true; // Always return true since this is a mock service
        }
    }
}

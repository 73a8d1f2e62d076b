/*
 * Contract for an AI backend: turn a message history into a reply streamed as strings, and report
 * whether it is configured.
 */
using BrasaTor.Data.Models;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;

public interface IAiService
{
    Task<IAsyncEnumerable<string>> GetResponseAsync(IEnumerable<BrasaTor.Data.Models.Message> messages, CancellationToken cancellationToken = default);
    bool IsConfigured();
}

/*
 * Immutable records that Newtonsoft.Json reads from snake_case JSON. A response holds an array of
 * choices, each wrapping one role and content message, plus token usage counts.
 */
using System;
using Newtonsoft.Json;

namespace BrasaTor.ChatGPT.Models
{
    /// <summary>
    /// Also nested as the Message of each ResponseChoiceModel.
    /// </summary>
    public record ChatMessageModel(
        [property: JsonProperty(PropertyName = "role")] string Role,
        [property: JsonProperty(PropertyName = "content")] string Content
    );
    /// <summary>
    /// Positional records let Newtonsoft.Json fill these values through the constructor by matching
    /// the JSON names.
    /// </summary>
    public record ResponseModel(
        [property: JsonProperty(PropertyName = "id")] string Id,
        [property: JsonProperty(PropertyName = "object")] string Object,
        [property: JsonProperty(PropertyName = "created")] int Created,
        [property: JsonProperty(PropertyName = "choices")] ResponseChoiceModel[] Choices,
        [property: JsonProperty(PropertyName = "usage")] UsageModel Usage
    );


    public record ResponseChoiceModel(
        [property: JsonProperty(PropertyName = "index")] string Index,
        [property: JsonProperty(PropertyName = "message")] ChatMessageModel Message,
        [property: JsonProperty(PropertyName = "finish_reason")] string FinishReason
    );

    /// <summary>
    /// The three counts are taken as parsed; nothing here checks that TotalTokens equals the other
    /// two added together.
    /// </summary>
    public record UsageModel(
        [property: JsonProperty(PropertyName = "prompt_tokens")] int PromptTokens,
        [property: JsonProperty(PropertyName = "completion_tokens")] int CompletionTokens,
        [property: JsonProperty(PropertyName = "total_tokens")] int TotalTokens
    );
}

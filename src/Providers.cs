/*
 * Describes each AI provider for the setup screens: its name, tagline, key page, steps, built-in
 * models, chat address and whether it needs a key. It also checks a key by listing the models the
 * account can reach. For Claude, TestAsync goes through the Anthropic client. Every other provider
 * gets a GET to its models address with the key in a header, and the reply is parsed as JSON.
 * Non-text models are filtered out, then Order puts the built-in models first. All of these
 * requests share one static HttpClient.
 */
using System.Net.Http.Headers;
using System.Text.Json.Nodes;

namespace LuaMechanic;

/// <summary>The AI services on offer, in the order of Providers.All.</summary>
internal enum Provider { Claude, OpenAI, Gemini, Grok, DeepSeek, Local }

/// <summary>
/// ChatUrl is null for Claude and Gemini, which TestAsync reaches by other means. Local has no
/// built-in models and is the only entry with NeedsKey false.
/// </summary>
internal sealed record ProviderInfo(
    Provider Id, string Name, string Tagline,
    string KeyPage, string KeyPageLabel, string[] Steps,
    string[] Models, string? ChatUrl,
    bool NeedsKey);

internal static class Providers
{
    public static readonly ProviderInfo[] All =
    [
        new(Provider.Claude, "Claude (Anthropic)", "Our pick for the best fixes. Pay as you go: usually a cent or two per error.",
            "https://console.anthropic.com/settings/keys", "Open Anthropic's key page",
            [ "Click the button below. Sign in, or make a free Anthropic account.",
              "Under Billing, add a little credit. $5 lasts most players months.",
              "Back on the API Keys page, click \"Create Key\", call it Lua Mechanic, and copy it.",
              "Paste it in the box below and click Test."],
            Models: ClaudeAi.Models, ChatUrl: null, NeedsKey: true),

        new(Provider.OpenAI, "ChatGPT (OpenAI)", "Pay as you go: usually a cent or two per error.",
            "https://platform.openai.com/api-keys", "Open OpenAI's key page",
            [ "Click the button below and sign in with your ChatGPT login.",
              "Under Billing, add a little credit. (A ChatGPT Plus plan doesn't cover this; it's a separate pay-as-you-go account.)",
              "Click \"Create new secret key\", call it Lua Mechanic, and copy it.",
              "Paste it in the box below and click Test."],
            Models: ["gpt-5", "gpt-5-mini"], ChatUrl: "https://api.openai.com/v1/chat/completions", NeedsKey: true),

        new(Provider.Gemini, "Gemini (Google)", "The free one: Google gives a free daily allowance to anyone with a Google account. No card needed.",
            "https://aistudio.google.com/app/apikey", "Open Google's key page",
            [ "Click the button below and sign in with any Google account (your Gmail is fine).",
              "Click \"Create API key\" and copy it.",
              "Paste it in the box below and click Test."],
            Models: ["gemini-pro-latest", "gemini-flash-latest"], ChatUrl: null, NeedsKey: true),

        new(Provider.Grok, "Grok (xAI)", "Pay as you go.",
            "https://console.x.ai", "Open xAI's console",
            [ "Click the button below and sign in (your X account works).",
              "Add a little credit under Billing.",
              "Under API Keys, create a key called Lua Mechanic and copy it.",
              "Paste it in the box below and click Test."],
            Models: ["grok-4"], ChatUrl: "https://api.x.ai/v1/chat/completions", NeedsKey: true),

        new(Provider.DeepSeek, "DeepSeek", "Very cheap. Note: DeepSeek's servers are in China.",
            "https://platform.deepseek.com/api_keys", "Open DeepSeek's key page",
            [ "Click the button below and sign in, or make an account.",
              "Add a little credit under Top up.",
              "Click \"Create new API key\", call it Lua Mechanic, and copy it.",
              "Paste it in the box below and click Test."],
            Models: ["deepseek-chat", "deepseek-reasoner"], ChatUrl: "https://api.deepseek.com/chat/completions", NeedsKey: true),

        new(Provider.Local, "AI on this PC (Ollama)", "Free and private: nothing leaves your PC, and no account at all. Needs a strong graphics card, and the fixes are not as good as the big AIs'.",
            "https://ollama.com/download", "Download Ollama",
            [ "Click the button below and install Ollama.",
              "Open Ollama and download a model from its model list. Bigger models give better fixes but need more graphics memory.",
              "Leave Ollama running, then click Test. Lua Mechanic finds the models you've downloaded."],
            Models: [], ChatUrl: "http://localhost:11434/v1/chat/completions", NeedsKey: false),
    ];

    /// <summary>
    /// First throws if no entry has that Id, so every Provider value needs a row in All.
    /// </summary>
    public static ProviderInfo Info(Provider p) => All.First(x => x.Id == p);

    /// <summary>
    /// One client is reused for every test, and the 20-second timeout applies to each request.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>Ask the provider what models the account can use. Throws if the key is bad.</summary>
    public static async Task<string[]> TestAsync(Provider p, string key, CancellationToken ct)
    {
        // Claude models come only from the SDK listing: IDs starting "claude-" sorted descending
        // as strings. For example, "claude-opus-4" comes before "claude-3-haiku" because 'o' sorts
        // after '3'.
        if (p == Provider.Claude)
        {
            var c = new Anthropic.AnthropicClient { ApiKey = key };
            // A single page with up to 1000 entries is read; later pages are not fetched.
            var page = await c.Models.List(new Anthropic.Models.Models.ModelListParams { Limit = 1000 }, ct);
            return page.Items.Select(m => m.ID).Where(id => id.StartsWith("claude-")).Order()
                .Reverse().ToArray();
        }

        var info = Info(p);
        var url = p switch
        {
            Provider.Gemini => "https://generativelanguage.googleapis.com/v1beta/models",
            Provider.OpenAI => "https://api.openai.com/v1/models",
            Provider.Grok => "https://api.x.ai/v1/models",
            Provider.DeepSeek => "https://api.deepseek.com/models",
            Provider.Local => "http://localhost:11434/v1/models",
            _ => null,
        };
        // An enum value with no listing address gets its built-in models back without any request.
        if (url == null) return info.Models;

        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        // Gemini takes the key in its own header; the others take a Bearer token, which is skipped
        // when the key is empty, as it is for the keyless Local server.
        if (p == Provider.Gemini) req.Headers.Add("x-goog-api-key", key);
        else if (!string.IsNullOrEmpty(key)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        using var res = await Http.SendAsync(req, ct);
        // A rejected key shows up here as the exception thrown on a non-success status.
        res.EnsureSuccessStatusCode();
        // The null-forgiving operator means a body of literal null fails later at the indexer, not
        // here.
        var root = JsonObject.Parse(await res.Content.ReadAsStringAsync(ct))!;

        IEnumerable<string> names;
        if (p == Provider.Gemini)
        {
            // Gemini returns "models" entries named like "models/gemini-…". Only those supporting
            // generateContent are kept, with the prefix stripped, and image, speech and embedding
            // variants are dropped.
            names = (root["models"]?.AsArray() ?? []).OfType<JsonObject>()
                .Where(m => m["supportedGenerationMethods"] is JsonArray a && a.Any(x => x?.ToString() == "generateContent"))
                .Select(m => (m["name"]?.ToString() ?? "").Replace("models/", ""))
                .Where(n => n.StartsWith("gemini-") && !n.Contains("image") && !n.Contains("tts") && !n.Contains("embedding"));
        }
        else
        {
            // The other services share the "data" array of objects with an "id". Missing ids
            // become empty strings, which are dropped before ordering.
            var ids = (root["data"]?.AsArray() ?? []).OfType<JsonObject>().Select(m => m["id"]?.ToString() ?? "");
            // They list everything the key can reach, including pictures, so keep just the words ones.
            names = p == Provider.OpenAI
                ? ids.Where(n => n.StartsWith("gpt-") && !n.Contains("audio") && !n.Contains("realtime") &&
                                 !n.Contains("image") && !n.Contains("transcribe") && !n.Contains("tts") && !n.Contains("search"))
                : ids.Where(n => !n.Contains("image") && !n.Contains("vision"));
        }
        // Empty names are removed here, so an empty or unexpected reply gives an empty array
        // rather than an error.
        return Order(names.Where(n => n.Length > 0), info.Models);
    }

    /// <summary>Offer the models we already know first, then whatever else they have.</summary>
    private static string[] Order(IEnumerable<string> ids, string[] preferred)
    {
        // Duplicate ids are dropped first so neither the preferred part nor the sorted rest
        // repeats a name.
        var all = ids.Distinct().ToList();
        // Built-in models the account lacks are dropped, not added. With ids [b, gpt-5-mini, a]
        // and preferred [gpt-5, gpt-5-mini] the result is [gpt-5-mini, a, b]. For Local, preferred
        // is empty, so the result is just the sorted list.
        return preferred.Where(all.Contains).Concat(all.Except(preferred).OrderBy(x => x)).ToArray();
    }
}

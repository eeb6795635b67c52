/*
 * Posts a notification to the operators' webhook as a MessageCard JSON through the shared HTTP
 * client, and returns at once when Config holds no webhook URL.
 */
using System.Text;
using HydraShared;
using Newtonsoft.Json;
using WorkerEngine;

namespace Hydra
{
    /// <summary>
    /// Messages to the Microsoft Teams channel of the operators (incoming webhook from the settings)
    /// </summary>
    public static class Teams
    {
        public static async Task SendTeamsMessage(string source, string title, List<string> lines)
        {
            if (string.IsNullOrEmpty(Config.TeamsWebhookUrl))
                return;
            // Lines are joined with a blank line between them, so the list "a", "b" becomes a,
            // blank line, b; the title shown is prefixed with the source.
            var card = new Dictionary<string, string>
            {
                { "@type", "MessageCard" },
                { "summary", title },
                { "title", $"{source}: {title}" },
                { "text", string.Join("\n\n", lines) }
            };
            var response = await HydraHttpStaticClient.GetClient().PostAsync(Config.TeamsWebhookUrl, new StringContent(JsonConvert.SerializeObject(card), Encoding.UTF8, "application/json"));
            // A non-success status throws HttpRequestException to the caller.
            response.EnsureSuccessStatusCode();
        }
    }
}

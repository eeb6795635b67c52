/*
 * Posts JSON records to a Log Analytics workspace, signing each request with the workspace's
 * shared key, while LogAnalyticsData holds the engine to post through.
 */
using System.Security.Cryptography;
using System.Text;
using WorkerEngine;

namespace HydraShared
{
    /// <summary>
    /// Monitoring data for Log Analytics; no engine while no workspace is set
    /// </summary>
    public static class LogAnalyticsData
    {
        public static LogAnalyticsEngine Engine { get; set; }
    }

    /// <summary>
    /// Sends records to a Log Analytics workspace (HTTP data collector API)
    /// </summary>
    public class LogAnalyticsEngine
    {
        private readonly string _workspaceId;
        private readonly string _sharedKey;
        private readonly string _url;

        public LogAnalyticsEngine(string workspaceId, string sharedKey, string url)
        {
            _workspaceId = workspaceId;
            _sharedKey = sharedKey;
            // An empty url falls back to the workspace's own ingestion endpoint.
            _url = string.IsNullOrEmpty(url) ? $"https://{workspaceId}.ods.opinsights.azure.com/" : url;
        }

        public async Task PostDataAsync(string logType, string json, string timeGeneratedField = null)
        {
            // RFC 1123 date; the same string goes into the signed text and into the x-ms-date
            // header, so the two must match.
            var date = DateTime.UtcNow.ToString("r");
            var body = Encoding.UTF8.GetBytes(json);
            // The length is the UTF-8 byte count, not the character count: "é" counts 2.
            var toSign = $"POST\n{body.Length}\napplication/json\nx-ms-date:{date}\n/api/logs";
            // The shared key is Base64 and is decoded before HMAC-SHA256; the Base64 hash then
            // follows the workspace id in the SharedKey header.
            var signature = Convert.ToBase64String(HMACSHA256.HashData(Convert.FromBase64String(_sharedKey), Encoding.UTF8.GetBytes(toSign)));

            var request = new HttpRequestMessage(HttpMethod.Post, _url.TrimEnd('/') + "/api/logs?api-version=2016-04-01");
            request.Headers.Add("Authorization", $"SharedKey {_workspaceId}:{signature}");
            request.Headers.Add("Log-Type", logType);
            request.Headers.Add("x-ms-date", date);
            if (!string.IsNullOrEmpty(timeGeneratedField))
                request.Headers.Add("time-generated-field", timeGeneratedField);
            request.Content = new ByteArrayContent(body);
            request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
            var response = await HydraHttpStaticClient.GetClient().SendAsync(request);
            // A non-success status throws HttpRequestException to the caller.
            response.EnsureSuccessStatusCode();
        }
    }
}

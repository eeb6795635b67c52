/*
 * Runs Azure Resource Graph queries with a scene's ARM client and deserializes the rows into typed
 * lists with Newtonsoft.Json.
 */
using Azure.ResourceManager.ResourceGraph;
using Azure.ResourceManager.ResourceGraph.Models;
using HydraShared.Entities;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace HydraShared
{
    /// <summary>
    /// Azure Resource Graph queries in the tenant of a scene
    /// </summary>
    public class ResourceGraphClass
    {
        private readonly AuthenticationEngine.AuthenticationScene _scene;
        private readonly ILogger _logger;

        public ResourceGraphClass(AuthenticationEngine.AuthenticationScene scene, ILogger logger)
        {
            _scene = scene;
            _logger = logger;
        }

        /// <returns>the rows, or null if the query failed</returns>
        public async Task<List<T>> QueryResourceGraph<T>(string query)
        {
            try
            {
                var client = await _scene.GetAzResArmClientAsync();
                // Only the first tenant the client lists is queried: the return inside the loop
                // ends the method after it. With no tenant, an empty list comes back.
                await foreach (var tenant in client.GetTenants().GetAllAsync())
                {
                    var content = new ResourceQueryContent(query);
                    var rows = new List<T>();
                    // Pages until the service returns no skip token, appending each page's rows.
                    do
                    {
                        var result = await tenant.GetResourcesAsync(content);
                        rows.AddRange(JsonConvert.DeserializeObject<List<T>>(result.Value.Data.ToString()));
                        content.Options = new ResourceQueryRequestOptions { SkipToken = result.Value.SkipToken };
                    } while (content.Options.SkipToken != null);
                    return rows;
                }
                return new List<T>();
            }
            catch (Exception ex)
            {
                // The scene checks the exception for an invalid service principal before the
                // warning is logged. Null, unlike an empty list, tells the caller the query
                // failed.
                await _scene.ServicePrincipalInvalidLoggingTest(ex);
                _logger.LogWarning(ex, "Resource Graph query failed for scene {Scene}: {Message}", _scene.DisplayName, ex.Message);
                return null;
            }
        }

        public async Task<List<GeneralResourceClassSimple>> GetStorageAccountInfo()
        {
            // =~ matches the type regardless of case; the projected Id and Name columns fill the
            // properties of the same names.
            return await QueryResourceGraph<GeneralResourceClassSimple>("""
                resources
                | where type =~ "microsoft.storage/storageaccounts"
                | project Id=id, Name=name
                """);
        }
    }
}

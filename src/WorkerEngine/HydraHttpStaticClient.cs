namespace WorkerEngine
{
    /// <summary>
    /// The one HttpClient of the engine
    /// </summary>
    public static class HydraHttpStaticClient
    {
        /// <summary>
        /// Shared for the whole process, so connections are reused instead of a new client being
        /// made per request.
        /// </summary>
        private static readonly HttpClient _client = new();

        public static HttpClient GetClient()
        {
            return _client;
        }
    }
}

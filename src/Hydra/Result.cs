namespace Hydra
{
    /// <summary>
    /// The outcome of an operation with a message for the user
    /// </summary>
    public class Result
    {
        public Result(bool success, string message, object resultObj = null)
        {
            Success = success;
            Message = message;
            ResultObj = resultObj;
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public object ResultObj { get; set; }
    }
}

using HydraShared.Entities;
using Microsoft.Extensions.Logging;

namespace WorkerEngine
{
    public static partial class ActionEngine
    {
    }
}

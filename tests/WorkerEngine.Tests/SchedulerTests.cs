/*
 * Checks how the engine starts and dispatches actions, using the shared Engine fixture. Actions
 * left over from before the start must be stored as canceled with a restart note, and a notice
 * must go to the "teams" channel. An action type with no handler is canceled. A handler that
 * throws leaves its action in Error, with the exception message in the result.
 */
using HydraShared.Entities;
using Xunit;
using Action = HydraShared.Entities.Action;

namespace WorkerEngine.Tests
{
    /// <summary>
    /// ActionEngine: the start, the scheduler and the dispatcher
    /// </summary>
    [Collection("Engine")]
    public class SchedulerTests
    {
        private readonly Engine _engine;

        public SchedulerTests(Engine engine)
        {
            _engine = engine;
        }

        [Fact]
        public async Task StartCancelsLeftOverActionsAndTellsTeams()
        {
            foreach (var leftOver in _engine.LeftOverActions)
            {
                var stored = await Repository.ActionGetAsync(leftOver.Id);
                Assert.Equal(ActionState.Canceled, stored.State);
                Assert.Contains("Canceled on the restart of the engine", stored.Result);
            }
            var teams = await _engine.ReceivedAsync("teams");
            // The notice is matched by its summary and by a text that begins with the number of
            // stopped actions, expected here to be 1.
            Assert.Contains(teams, n => n["summary"]?.ToString() == "Jobs canceled" && n["text"].ToString().StartsWith("1 tasks are stopped"));
        }

        [Fact]
        public async Task UnknownTypeIsCanceledAndFailingHandlerEndsInError()
        {
            var unknown = await _engine.RunAsync(new Action { Type = ActionType.None });
            Assert.Equal(ActionState.Canceled, unknown.State);
            Assert.Equal("None: Not implemented or unknown", unknown.Result);

            // 'much' is not a number, so reading the quota configuration throws. The action is
            // expected to end in Error, with a "Failed at " prefix and the exception text in the
            // result.
            var failing = await _engine.RunAsync(new Action { Type = ActionType.AzResourceAutomationFileShareSetQuota, Configuration = "much" });
            Assert.Equal(ActionState.Error, failing.State);
            Assert.StartsWith("Failed at ", failing.Result);
            Assert.Contains("Error message: The input string 'much' was not in a correct format.", failing.Result);
        }
    }
}

/*
 * Runs PowerShell on a VM through Azure Run Command. ScriptOrCollectionStart loads either one
 * script with the given id or, when a script collection has that id, the collection's scripts in
 * order. It passes each script to RunCommandAsync, which powers the VM on if needed, sends the
 * script lines and parameters, and turns the StdOut and StdErr statuses into a Result. Scripts run
 * one after another, and the first failure stops the rest. When a service domain user is set,
 * every script gets it as -ServiceDomainUser, along with the decrypted -ServiceDomainPassword. An
 * optional Action gets a done or failed line after each script, and the VM can be deallocated at
 * the end, even after a failure.
 */
using Azure;
using Azure.Core;
using Azure.ResourceManager.Compute;
using Hydra;
using HydraShared;
using HydraShared.DB;
using HydraShared.Entities;
using Microsoft.EntityFrameworkCore;
using Action = HydraShared.Entities.Action;

namespace WorkerEngine
{
    public partial class Wvd
    {
        /// <summary>
        /// Runs scripts on VMs (Azure Run Command). The service domain account, if given, is handed to the scripts as parameters.
        /// </summary>
        public class VmWorker
        {
            private readonly AuthenticationEngine.AuthenticationScene _scene;
            private readonly string _serviceDomainUser;
            private readonly string _serviceDomainPwEncrypted;

            public VmWorker(AuthenticationEngine.AuthenticationScene scene, string serviceDomainUser, string serviceDomainPwEncrypted)
            {
                _scene = scene;
                _serviceDomainUser = serviceDomainUser;
                _serviceDomainPwEncrypted = serviceDomainPwEncrypted;
            }

            /// <summary>
            /// Runs the script, or each script of the collection, stored in the database on the VM (started if needed)
            /// </summary>
            public async Task<Result> ScriptOrCollectionStart(string vmResourceId, string scriptOrCollectionId, Action action, bool deallocateAfterRun, Correlation correlation)
            {
                // A value that is not a GUID throws FormatException here, before any database
                // access, and the exception reaches the caller.
                var id = Guid.Parse(scriptOrCollectionId);
                List<Script> scripts;
                await using (var db = new HydraDbContext())
                {
                    scripts = await db.Scripts.AsNoTracking().Where(n => n.Id == id).ToListAsync();
                    var collection = await db.ScriptCollections.AsNoTracking().FirstOrDefaultAsync(n => n.Id == id);
                    // The id is tried both as a script and as a collection; when a collection
                    // matches, its scripts replace the single-script result.
                    if (collection != null)
                    {
                        var collectionScripts = await db.Scripts.AsNoTracking().Where(n => collection.Scripts.Contains(n.Id)).ToListAsync();
                        // The query returns rows in database order, so the list is rebuilt in the
                        // collection's order. Ids with no stored script are dropped, and an id
                        // listed twice runs twice: [A, B, A] gives A, B, A.
                        scripts = collection.Scripts.Select(n => collectionScripts.FirstOrDefault(m => m.Id == n)).Where(n => n != null).ToList();
                    }
                }
                // Empty when nothing matches, and also when a matching collection is empty or none
                // of its ids is stored.
                if (scripts.Count == 0)
                    return new Result(false, $"Script or collection {scriptOrCollectionId} not found");

                var success = true;
                var message = "";
                foreach (var script in scripts)
                {
                    var command = new RunCommandInput { CommandId = "RunPowerShellScript", Script = script.Content.Split('\n').ToList() };
                    if (!string.IsNullOrEmpty(_serviceDomainUser))
                    {
                        command.Parameters.Add(new RunCommandInputParameter("-ServiceDomainUser", _serviceDomainUser));
                        command.Parameters.Add(new RunCommandInputParameter("-ServiceDomainPassword", _scene.DecryptString(_serviceDomainPwEncrypted)));
                    }
                    // Always powers the VM on and waits for the output, so each script ends before
                    // the next one starts.
                    var result = await RunCommandAsync(vmResourceId, command, true, true, correlation);
                    message += $"{script.Name}: {result.Message}\n";
                    if (action != null)
                    {
                        // Appends to whatever the action already holds and hands it to the
                        // repository after every script, so progress is recorded while the run
                        // goes on.
                        action.Result += $"{script.Name}: {(result.Success ? "done" : "failed")}\n";
                        await Repository.ActionSetOrUpdateAsync(action);
                    }
                    // Later scripts neither run nor appear in the message.
                    if (!result.Success)
                    {
                        success = false;
                        break;
                    }
                }

                // Runs after a failed script too, but outside any try, so an error while
                // deallocating reaches the caller instead of a Result.
                if (deallocateAfterRun)
                    await (await _scene.GetAzResArmClientAsync(correlation)).GetVirtualMachineResource(new ResourceIdentifier(vmResourceId)).DeallocateAsync(WaitUntil.Completed);
                return new Result(success, message.TrimEnd());
            }

            /// <summary>
            /// Runs a command on the VM; the result's message is the output, it fails if the script wrote errors
            /// </summary>
            public async Task<Result> RunCommandAsync(string vmResourceId, RunCommandInput command, bool startVm, bool waitForCompletion, Correlation correlation)
            {
                try
                {
                    var client = await _scene.GetAzResArmClientAsync(correlation);
                    var vm = client.GetVirtualMachineResource(new ResourceIdentifier(vmResourceId));
                    // The power state is read only when startVm is set; any state other than
                    // Running leads to a power-on that is awaited to completion.
                    if (startVm && await Tools.Az.GetPowerStateArmAsync((null, vmResourceId, client), correlation) != AzureVmPowerState.Running)
                        await vm.PowerOnAsync(WaitUntil.Completed);

                    var input = new Azure.ResourceManager.Compute.Models.RunCommandInput(command.CommandId);
                    foreach (var line in command.Script)
                        input.Script.Add(line);
                    foreach (var parameter in command.Parameters)
                        input.Parameters.Add(new Azure.ResourceManager.Compute.Models.RunCommandInputParameter(parameter.Name, parameter.Value));
                    // With waitForCompletion false, the call returns once Azure has accepted the
                    // command, and no output is read.
                    var run = await vm.RunCommandAsync(waitForCompletion ? WaitUntil.Completed : WaitUntil.Started, input);
                    if (!waitForCompletion)
                        return new Result(true, "Script started");

                    var statuses = run.Value.Value;
                    // Output and errors come from the first status whose code contains StdOut or
                    // StdErr; a missing status counts as empty.
                    var output = statuses.FirstOrDefault(n => n.Code.Contains("StdOut"))?.Message ?? "";
                    var errors = statuses.FirstOrDefault(n => n.Code.Contains("StdErr"))?.Message ?? "";
                    // Any StdErr text fails the run. Output "ok" with errors "warn" gives false
                    // with "ok\nwarn"; empty output with errors "x" gives false with "x" after
                    // Trim.
                    return string.IsNullOrEmpty(errors) ? new Result(true, output) : new Result(false, (output + "\n" + errors).Trim());
                }
                catch (Exception ex)
                {
                    // Every exception, including one from the power-on, becomes a failed Result
                    // with the exception's message, after the scene's check has been given the
                    // exception.
                    await _scene.ServicePrincipalInvalidLoggingTest(ex);
                    return new Result(false, ex.Message);
                }
            }
        }
    }
}

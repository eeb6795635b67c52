/*
 * Drives a host pool replacement job recorded as an action, replacing or recreating its session
 * hosts in bounded batches. ReplacerRun loads the pool, normalizes and saves the stored
 * configuration, picks the newest image, and filters the pool's hosts into a queue. It then loops:
 * it waits for fresh host state, reconciles running work, and starts new work up to BucketSize.
 * The action record is saved repeatedly, so its Result text works as a running log. Its State is
 * polled to honor cancellation and the overall time limit.
 */
using HydraShared;
using HydraShared.Entities;
using HydraShared.V2;
using static HydraShared.AuthenticationEngine;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Action = HydraShared.Entities.Action;
using ActionState = HydraShared.Entities.ActionState;
using System.Runtime.InteropServices;
using Hydra;

namespace WorkerEngine;

public static partial class ActionEngine
{
	public static async Task ReplacerRun(Action action, Correlation correlation)
	{
		// When the pool cannot be resolved, the method returns without changing the action's state
		// or result.
		var hostPool = await HostPoolObjGet(action, correlation);

		if (hostPool is not null)
		{
			_logger.LogInformation(@$"Starting HostPoolReplacement for pool { hostPool?.HostPoolV2Obj?.Name }", action.Scene, correlation);

			var replacement = JsonConvert.DeserializeObject<ReplacementConfiguration>(action.Configuration);
			replacement.HostConfiguration.Initiator = action.CreatedFrom;
			
			var authenticationScene = new AuthenticationScene();
			
			// A password whose decryption yields null or empty is treated as not yet encrypted, so
			// it is encrypted in place before the configuration is written back to the action.
			if (String.IsNullOrEmpty(
				    authenticationScene.DecryptString(replacement.HostConfiguration.LocalPwEncrypted)))
			{
				replacement.HostConfiguration.LocalPwEncrypted = authenticationScene.EncryptString(
					replacement.HostConfiguration.LocalPwEncrypted);
			}
			if (String.IsNullOrEmpty(
				    authenticationScene.DecryptString(replacement.HostConfiguration.JoinDomainPwEncrypted)))
			{
				replacement.HostConfiguration.JoinDomainPwEncrypted = authenticationScene.EncryptString(replacement.HostConfiguration.JoinDomainPwEncrypted);
			}

			action.Configuration = JsonConvert.SerializeObject(replacement);
			await Repository.ActionSetOrUpdateAsync(action);

			// The newest image id is resolved before filtering, so the equal-image check compares
			// each host against the image the replacement will actually deploy.
			var hostConfiguration = replacement.HostConfiguration ?? hostPool?.ConfigurationObj?.RolloutConfiguration;
			
			if (hostConfiguration is not null)
			{
				hostConfiguration.ImageResourceId = await hostPool.GetNewestImageId(hostConfiguration.ImageResourceId, false, false, null);
			}
			
			// The "-" placeholder is only compared when IgnoreHostsWithEqualImage is true, in
			// which case it has already been overwritten with the image id.
			var replacedHostsVersions = $"-";

			if (replacement.IgnoreHostsWithEqualImage && hostConfiguration is not null)
			{
				replacedHostsVersions = hostConfiguration.ImageResourceId;
			}

			// Unavailable hosts are kept only if a user is assigned. Hosts that are upgrading,
			// deallocated, powered off or deleting are skipped, and so are hosts already on the
			// target image when that option is on.
			var shosts = hostPool.SessionHostsObj.Where(n=>
				
				(n.SessionHostV2Obj.Properties.Status !=
				 SessionHostStatus.Unavailable || n.SessionHostV2Obj.Properties.AssignedUser is not null) && 
				
				(replacement.IgnoreHostsWithEqualImage == false || n.ImageVersion != replacedHostsVersions) &&
			                                       n.SessionHostV2Obj.Properties.Status !=
			                                       SessionHostStatus.Upgrading &&
			                                       n.SessionHostV2Obj.Properties.Status != SessionHostStatus.Deallocated &&
			                                       n.SessionHostV2Obj.Properties.Status != SessionHostStatus.PoweredOff &&
			                                       n.SessionHostV2Obj.Properties.Status != SessionHostStatus.Deleting);

			// OnlyTopN of 0 means no limit; for example, 3 limits the queue to the first three
			// matching hosts.
			var count = replacement.OnlyTopN == 0 ? int.MaxValue : replacement.OnlyTopN;

			var shostsQueued = shosts.Take(count).ToList();
			var replacingStartTime = DateTime.UtcNow;
			
			action.Result += $"Starting replacement of {shostsQueued.Count} session hosts\n";
			_logger.LogInformation($"Starting replacement of {shostsQueued.Count} session hosts", action.Scene, correlation);
			await Repository.ActionSetOrUpdateAsync(action);

			if (shostsQueued.Any())
			{
				var replacing = true;
				var shostsQueuedAmount = shostsQueued.Count;
				var done = 0;

				// Each entry holds the host id, a start time and a task. A real time with a null
				// task marks a host waiting for users to log off after a message.
				// DateTime.MaxValue with a task marks a running replace or recreate.
				var inProgress = new List<(Guid, DateTime, Task<Result>)>();

				while (true)
				{
					var checkingIterations = 0;

					await Repository.ActionSetOrUpdateAsync(action);

					var waitingForUpdate = true;

					// Polls once a second until some host in the pool shows a ChangedUtc within
					// the last five seconds, so the decisions below work on recently updated host
					// state. Setting i to Count ends the scan early.
					while (true)
					{
						await Task.Delay(1000);
						
						try
						{
							var currentAction = await Repository.ActionGetAsync(action.Id);
							
							// Cancellation or running past MaxWaitForAllHostsInMinutes ends the
							// whole method with the action marked Canceled.
							if (currentAction.State == ActionState.Canceling ||
							    replacingStartTime.AddMinutes(replacement.MaxWaitForAllHostsInMinutes) < DateTime.UtcNow)
							{
								action.State = ActionState.Canceled;
								action.Result += $"Process was canceled or timed-out";
								_logger.LogInformation($"Process was canceled or timed-out", action.Scene,
									correlation);
								await Repository.ActionSetOrUpdateAsync(action);
								return;
							}

							for (var i = 0; i < hostPool.SessionHostsObj.Count; i++)
							{
								if (hostPool.SessionHostsObj[i]?.ChangedUtc is not null)
								{
									if (hostPool.SessionHostsObj[i].ChangedUtc > DateTime.UtcNow.AddSeconds(-5))
									{
										waitingForUpdate = false;
										i = hostPool.SessionHostsObj.Count;
									}
								}
							}
						}
						catch (Exception ex)
						{
							_logger.LogWarning(ex, $"Checking the replacement failed", action.Scene, correlation);
							// Errors while polling are logged and retried until the time limit
							// passes, after which the exception propagates.
							if (replacingStartTime.AddMinutes(replacement.MaxWaitForAllHostsInMinutes) < DateTime.UtcNow)
								throw;
						}

						if (!waitingForUpdate)
						{
							break;
						}
					}

					// Iterates backwards because entries are removed from inProgress during the
					// walk.
					for (var i = inProgress.Count - 1; i > -1; i--)
					{
						var host = inProgress[i];
						var shost = shostsQueued.FirstOrDefault(n => n.Id == host.Item1);
						var shostName = shost?.SessionHostV2Obj?.Name ?? "Unknown";
						
						// Once a message-waiting host exceeds its timeout, it leaves inProgress.
						// It is still queued, so a later round can select it again, optionally
						// after its users are logged off.
						if (host.Item2 != DateTime.MaxValue && host.Item2.AddMinutes(replacement.HostsWithSessionsSendMessageTimeoutMinutes) < DateTime.UtcNow)
						{
							if (replacement.HostsWithSessionsSendMessageLogoffAfterTimeout)
							{
								action.Result += $"{shostName}: Logging off users\n";
								shost?.LogoffUserSessionsAsync(correlation, usersState: 0);
							}

							inProgress.Remove(host);
						}

						if (host.Item2 != DateTime.MaxValue && shost is not null)
						{
							// A message-waiting host with no sessions left is released, so a later
							// round sees zero sessions and starts its replacement.
							if (shost.SessionHostV2Obj?.Properties?.Sessions == 0)
							{
								inProgress.Remove(host);
							}
						}
						
						if (host.Item3 is not null)
						{
							if (host.Item3.Status == TaskStatus.RanToCompletion)
							{
								if (host.Item3.Result.Success)
								{
									done++;
									// Progress is done over the initial queue size; for example, 3
									// of 8 gives 37.5 %.
									action.Result += $"{shostName}: Successfully replaced (Progress: {(100d * done / shostsQueuedAmount):0.0} %)\n";
									_logger.LogInformation($"{shostName}: Successfully replaced (Progress: {(100d * done / shostsQueuedAmount):0.0} %)", action.Scene, correlation);
									if (done > shostsQueuedAmount)
									{
										replacing = false;
										action.Result += $"Finishing the replacement with a note: some hosts are deleted during the replacement\n";
										_logger.LogInformation($"{shostName}: Finishing the replacement with a note: some hosts are deleted during the replacement", action.Scene, correlation);
									}
									// Only a successful task removes the host from shostsQueued.
									// Failed or faulted tasks just leave inProgress, so the host
									// is picked up again in a later round.
									shostsQueued = shostsQueued.Where(n => n.Id != host.Item1).ToList();
									inProgress.Remove(host);
								}
								else
								{
									action.Result += $"{shostName}: Replacing failed. Re-queuing host\n";
									_logger.LogWarning($"{shostName}: Replacing failed. Re-queuing host", action.Scene, correlation);
									inProgress.Remove(host);
								}
							}

							if (host.Item3.Status == TaskStatus.Faulted)
							{
								action.Result += $"{shostName}: Replacing failed. Re-queuing host\n";
								_logger.LogWarning($"{shostName}: Replacing failed. Re-queuing host", action.Scene, correlation);
								inProgress.Remove(host);
							}

							// Counts every entry that held a task at the start of this pass,
							// including ones just removed. This count is subtracted from
							// BucketSize below.
							checkingIterations++;
						}
					}

					await Repository.ActionSetOrUpdateAsync(action);

					// Clamping keeps BucketSize minus checkingIterations from going negative; for
					// example, with BucketSize 5 and three task entries, at most two new hosts
					// start.
					if (checkingIterations > replacement.BucketSize)
					{
						checkingIterations = replacement.BucketSize;
					}

					// Candidates are queued hosts not already in progress and not deallocating,
					// deallocated or deleting. OrderByDescending on the boolean puts hosts outside
					// Unavailable, Available and NeedsAssistance first, then fewest sessions.
					var shostsAdded = shostsQueued
						.Where(n => inProgress.All(p => p.Item1 != n.Id) &&
						            n.SessionHostV2Obj.Properties.Status !=
						            SessionHostStatus.Deallocating && 
						            n.SessionHostV2Obj.Properties.Status !=
						            SessionHostStatus.Deallocated && 
						            n.SessionHostV2Obj.Properties.Status !=
						            SessionHostStatus.Deleting)
						.OrderByDescending(n =>
							n.SessionHostV2Obj.Properties.Status != SessionHostStatus.Unavailable && 
							n.SessionHostV2Obj.Properties.Status != SessionHostStatus.Available &&
							n.SessionHostV2Obj.Properties.Status != SessionHostStatus.NeedsAssistance)
						.ThenBy(m => m.SessionHostV2Obj.Properties.Sessions)
						.Take(replacement.BucketSize - checkingIterations)
						.ToList();
					
					if (shostsAdded.Any())
					{
						foreach (var host in shostsAdded)
						{
							// A host that no longer exists in the pool is dropped from the queue,
							// so it is never counted as non-replaced.
							if (hostPool?.GetSessionHostObjById(host.Id) is null)
							{
								shostsQueued = shostsQueued.Where(n => n.Id != host.Id).ToList();
								action.Result += $" Removing a no longer existing host from the list\n";
								_logger.LogWarning($"Removing a no longer existing host from the list", action.Scene, correlation);
								await Repository.ActionSetOrUpdateAsync(action);
							}
							else
							{
								// A host with sessions and no message option is neither started
								// nor tracked. It stays queued and is reconsidered each round
								// until its sessions reach zero.
								if (host.SessionHostV2Obj.Properties.Sessions > 0)
								{
									if (replacement.HostsWithSessionsSendMessage)
									{
										action.Result += $"{host.SessionHostV2Obj.Name}: Send message to users to logoff\n";
										await Repository.ActionSetOrUpdateAsync(action);
										inProgress.Add((host.Id, DateTime.UtcNow, null));
										host.SendMessagesAsync(new UserMessage { MessageTitle = "Maintenance", MessageBody = replacement.HostsWithSessionsSendMessageText });
									}
								}
								else
								{
									action.Result += $" {host.SessionHostV2Obj.Name}: Starting replacement\n";
									_logger.LogInformation($"{host.SessionHostV2Obj.Name}: Starting replacement", action.Scene, correlation);
									await Repository.ActionSetOrUpdateAsync(action);
									// An empty subnet id is passed unless UseSameSubnet asks for
									// the host's current subnet.
									var subnetResourceId = "";
									
									if (replacement.UseSameSubnet)
									{
										subnetResourceId = await host.GetSubnetResourceIdAsync(correlation);
									}
									
									// The task is stored without awaiting it; its completion is
									// checked through Task.Status on later rounds.
									if (replacement.RecreateInsteadOfReplace)
									{
										inProgress.Add((host.Id, DateTime.MaxValue,
											host.RecreateAsync(
												replacement.HostConfiguration,
												replacement.IgnoreHostsWithEqualImage,
												replacement.ActionAfterComplete == ReplacementConfiguration.ReplacementActionAfterComplete.RestoreState, 
												true, subnetResourceId, 
												false, 0, 
												correlation)));
									}
									else
									{
										inProgress.Add((host.Id, DateTime.MaxValue,
											host.ReplaceAsync(replacement.HostConfiguration,
												replacement.IgnoreHostsWithEqualImage,
												replacement.ActionAfterComplete == ReplacementConfiguration.ReplacementActionAfterComplete.RestoreState, 
												true, subnetResourceId, 0, correlation)));
									}
								}
							}
						}
					}

					await Task.Delay(3000);

					// The action is re-read here so that a cancellation requested during this
					// round ends the job before the next one.
					var tempAction = await Repository.ActionGetAsync(action.Id);
					
					if (tempAction.State == ActionState.Canceling ||
					    replacingStartTime.AddMinutes(replacement.MaxWaitForAllHostsInMinutes) < DateTime.UtcNow)
					{
						replacing = false;
						action.State = ActionState.Canceled;
						action.Result += $"Process was canceled or timed-out\n";
						_logger.LogInformation($"Process was canceled or timed-out", action.Scene,
							correlation);
						await Repository.ActionSetOrUpdateAsync(action);
						return;
					}

					// The loop ends when every queued host has succeeded or been dropped, or when
					// replacing was cleared.
					if (replacing is false || shostsQueued.Count == 0)
					{
						break;
					}
				}
			}

			// The remaining queue count is reported as hosts that were not replaced; the action is
			// then marked Completed.
			action.Result += $"The process of replacing hosts ends. Non-replaced hosts: {shostsQueued.Count}";
			_logger.LogInformation($"The process of replacing hosts ends. Non-replaced hosts: {shostsQueued.Count}", action.Scene, correlation);
			
			action.State = ActionState.Completed;

			await Repository.ActionSetOrUpdateAsync(action);
		}
	}
}

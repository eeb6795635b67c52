/*
 * Creates a batch of session host VMs for a host pool and attaches optional network security
 * settings to a VM's network interface. CreateHostsAsync first rejects pools that are
 * auto-managed, resolves one name per host and the newest image, and, when configured, checks the
 * core quota to decide how many hosts keep the default VM size. It then starts one
 * CreateSingleHostAsync task per name, limiting how many run at once and honouring cancellation
 * through the stored action. Finally it waits for all tasks or a timeout and counts the successful
 * results. ApplyPostNicConfigurations works on the shared nic, rg and vmName members and writes
 * the changed interface back to Azure.
 */
using HydraShared;
using Microsoft.VisualBasic;
using Azure.ResourceManager.Hci;
using Azure.ResourceManager.Resources.Models;
using Azure.ResourceManager.Network.Models;
using Microsoft.Extensions.Logging;
using Azure.ResourceManager.Network;
using HydraShared.Entities;
using Azure.ResourceManager;
using Azure.Core;
using Hydra;
using System.Diagnostics;
using System.Threading.Tasks;
using static HydraShared.Config;
using HydraShared.DB;
using Microsoft.EntityFrameworkCore;
using System.Runtime.CompilerServices;
using HydraShared.V2;

namespace WorkerEngine
{
    public partial class Rollout : RolloutClass
    {
    // ===========================================================================================================================
    // Subroutine => Rollout NICs
    // ===========================================================================================================================
    
    private async Task ApplyPostNicConfigurations()
    {
      // Returns without any Azure call when no ASG, NSG or backend pool is configured, so the
      // interface is only rewritten when something changes.
      try
      {
      // Verify if there are any user defined the asgs or nsgs or lb pools defined
      if (((RolloutSettings.OptUseAsgs == null || RolloutSettings.OptUseAsgs.Count <= 0) &&
           string.IsNullOrEmpty(RolloutSettings.OptUseNsg)
            && ((RolloutSettings.OptUseLoadBalancerBackendPools == null || RolloutSettings.OptUseLoadBalancerBackendPools.Count <= 0)))
         
          ) return;
          // A configured NSG replaces any security group the interface already has.
          if (!string.IsNullOrEmpty(RolloutSettings.OptUseNsg)) nic.Data.NetworkSecurityGroup = new Azure.ResourceManager.Network.NetworkSecurityGroupData() { Id = new Azure.Core.ResourceIdentifier(RolloutSettings.OptUseNsg) };

          // ASGs and backend pools are appended to the first IP configuration only, so the
          // interface must already have at least one.
          if (RolloutSettings.OptUseAsgs != null && RolloutSettings.OptUseAsgs.Count > 0) foreach (var asg in RolloutSettings.OptUseAsgs) nic.Data.IPConfigurations[0].ApplicationSecurityGroups.Add(new ApplicationSecurityGroupData() { Id = new Azure.Core.ResourceIdentifier(asg) });
          if(RolloutSettings.OptUseLoadBalancerBackendPools != null && RolloutSettings.OptUseLoadBalancerBackendPools.Count > 0) foreach (var lb in RolloutSettings.OptUseLoadBalancerBackendPools) nic.Data.IPConfigurations[0].LoadBalancerBackendAddressPools.Add(new BackendAddressPoolData() { Id =  new Azure.Core.ResourceIdentifier(lb) });
          
          // Waits until the update has completed, so the interface named vmName + "-nic" carries
          // the new settings before the method returns.
          var nicOperation = await rg.Value.GetNetworkInterfaces().CreateOrUpdateAsync(Azure.WaitUntil.Completed, vmName + "-nic", nic.Data);
          // Replaces the shared nic with the returned resource, so later code sees the state Azure
          // stored.
          nic = nicOperation.Value;
      }
      catch(Exception ex)
      {
       await LogStatusAsync("Couldn't find ASG, NSG or LB Backend-Pools to assign to the VM to. Message: " + ex.Message, 1, ex);
       // Rethrows after logging, so the caller's host creation fails instead of going on without
       // the requested security settings.
       throw;
      }
    }
   
    public async Task<Hydra.Result> CreateHostsAsync(Wvd wvdScene, int count, Correlation correlation, HydraShared.Entities.DeploymentType targetDeploymentType = DeploymentType.Normal, int bucketSize = 0, HydraShared.Entities.Action action = null, int timeOutSeconds = 5000)
    {

      // Pools flagged as auto-managed get no new hosts, and the method returns before any names or
      // quotas are requested.
      if (HostPoolObj != null && HostPoolObj.IsAutomanagedByAvd)
      {
        _logger.LogError("Cannot rollout a hosts in a Microsoft managed host pool: The session hosts deployments of this pool are auto-managed from the Azure Portal. You can still manage the pool but not create new hosts.", _auth, correlation, "CreateHostsAsync");
        return new Hydra.Result(false, "Cannot rollout new hosts in a Microsoft managed host pool: The session hosts deployments of this pool are auto-managed from the Azure Portal. You can still manage the pool but not create new hosts.");
      }


      if (correlation == null) correlation = this._correlation;
      

      // Get a names for the VMs required
      var namesForVms = await GetNamesForVmsAsync(wvdScene, count, correlation);

      // Updating image id (get the latest version)
      var isHciProvider = SubNetResourceId.Contains("/providers/microsoft.azurestackhci/logicalNetworks/", StringComparison.CurrentCultureIgnoreCase);
      // Every host needs its own name, because names are looked up by index in the loop below.
      if(namesForVms.Count != count)
      {
        _logger.LogCritical($"Cannot create new session hosts while the names for {count} hosts are not resolvable", _auth, correlation, "CreateHostsAsync");
        return new Hydra.Result(false, $"Cannot create new session hosts while the names for {count} hosts are not resolvable");
      }
      
      ImageResourceId = await GetNewestImageId(ImageResourceId, false, isHciProvider, correlation);
      // A bucket size of 0 means the default limit of 200 tasks running at the same time.
      if (bucketSize == 0) bucketSize = 200;

      // Get quotas and check if there is enough set
      var possibleCount = count;
      var possibleCountVmSize = "";

      try
      {
        // The quota is checked only when the global setting is on and the subnet is not an Azure
        // Stack HCI logical network.
        if(GlobalConfig.RolloutSetQuota && isHciProvider == false)
        {
          
          _logger.LogInformation("Validating quotas for rollout", null, "CreateHostsAsync");
          var client = await _auth.GetAzResArmClientAsync();
          // The region for the quota lookup is read from the virtual network that contains the
          // rollout subnet.
          var vnet = client.GetVirtualNetworkResource(new Azure.Core.ResourceIdentifier(HydraShared.Tools.Az.GetVnetIdFormSubNetId(SubNetResourceId)));
          var vnetResult = await vnet.GetAsync();

          // Azure region
          var location = vnetResult.Value.Data.Location;
          var region = location.Value.Name;

          var quotaResult = await HydraShared.AzureResources.QuotaHandling.RequestQuotIdForRolloutAsync(count, HydraShared.Tools.Az.GetPartOfId(SubNetResourceId, 2), region, VmSizeDefault, UseSpotInstance, _auth, _logger);
          // A VM size name together with a count of 0 or more limits the default size to that many
          // hosts; for count 10 and a result of (6, size), hosts 0 to 5 keep the default size and
          // hosts 6 to 9 get the returned size.
          if(!string.IsNullOrEmpty(quotaResult.Item2) && quotaResult.Item1 > -1) {possibleCount = quotaResult.Item1; possibleCountVmSize = quotaResult.Item2; };
          // No size name together with a count of 0 means not one host fits the quota, so the
          // rollout stops here.
          if(string.IsNullOrEmpty(quotaResult.Item2) && quotaResult.Item1 == 0) { _logger.LogCritical($"There are not enough cores left in the quota to rollout a single host", _auth, correlation, "CreateHostsAsync"); return new Hydra.Result(false, "There are not enough cores left in the quota to rollout a single host"); }
        }
      }
      catch(Exception e)
      {
        // A failed quota check is only logged; possibleCount stays equal to count, so every host
        // uses the default size.
        _logger.LogError(e, $"Quota processing failed: {e.Message}", null, "CreateHostsAsync");
      }

      List<Task<Hydra.Result>> tasks = new List<Task<Hydra.Result>>();
      for (int i = 0; i < count; i++)
        {
          // Check if the user is assigned to assigned host pool user, or personal desktop
          string userAssignment = null;
          if (!string.IsNullOrEmpty(AssignToUsers) && (HostPoolObj.HostPoolV2Obj.Properties.LoadBalancerType == SessionHostLoadBalancingAlgorithm.Persistent || HostPoolObj.HostPoolV2Obj.Properties.LoadBalancerType == SessionHostLoadBalancingAlgorithm.Direct))
          {
            try
            {
              // Users are listed separated by semicolons and matched to hosts by index; when there
              // are fewer users than hosts the exception is ignored and the host gets no user.
              userAssignment = AssignToUsers.Split(";")[i];
            }
            catch { };
          }

          // Passing null keeps the default VM size; hosts at or beyond possibleCount get the size
          // returned by the quota check.
          tasks.Add(CreateSingleHostAsync(namesForVms[i], targetDeploymentType, userAssignment, i < possibleCount ? null : possibleCountVmSize, correlation));
          
          if (action != null)
          {
            var currentAction = await Repository.ActionGetAsync(action.Id);
            currentAction.Result += "Starting roll out for " + namesForVms[i] + "\n";
            await Repository.ActionSetOrUpdateAsync(currentAction);
          }

          // The pause grows with the batch size: with 50 hosts each start waits 500 ms.
          await Task.Delay(count * 10);

          // Wait with bucket logic
          var runningTasks = tasks.Count(n => n.Status == TaskStatus.WaitingToRun || n.Status == TaskStatus.Running || n.Status == TaskStatus.WaitingForActivation || n.Status == TaskStatus.WaitingForChildrenToComplete);
          // Polls once a second until fewer than bucketSize tasks are still running or waiting.
          while (runningTasks >= bucketSize)
          {
            runningTasks = tasks.Count(n => n.Status == TaskStatus.WaitingToRun || n.Status == TaskStatus.Running || n.Status == TaskStatus.WaitingForActivation || n.Status == TaskStatus.WaitingForChildrenToComplete);
            await Task.Delay(1000);
            
            if (action != null)
            {
              var currentAction = await Repository.ActionGetAsync(action.Id);
              if(currentAction != null && currentAction.State == ActionState.Cancelled)
              {
                  currentAction.State = ActionState.Failed;
                  currentAction.Result += "Process was canceled or timed-out";
                  await Repository.ActionSetOrUpdateAsync(currentAction);
                  // Setting i to count ends the start loop after the wait ends, so no further
                  // hosts are started after a cancellation.
                  i = count;
                  runningTasks = 0;
              }
            }
          }

          _logger.LogInformation($"Status - Rollout for host pool {HostPoolObj?.HostPoolV2Obj?.Name}: {i} from {count} hosts are processed; tasks: {tasks.Count}; ratio: {((1.0 * i / count) * 100.0):F1} %; failures: {tasks.Count(n => n.IsFaulted)}", null, "CreateHostsAsync");
      }

      // Wait for timeouts and failover to failed in case of the timeout
      await Task.WhenAny(Task.WhenAll(tasks), Task.Delay(timeOutSeconds * 1000));

      // Count tasks
      var createdVmCount =0;
      string resultMessage = "";
      List<Object> createdVms = new List<Object>();

      // Only tasks that completed without an exception are counted; faulted tasks and tasks still
      // running after the timeout add neither a VM nor a message.
      foreach(var task in tasks)
      {
        if (task.IsCompletedSuccessfully)
        {
          if(task.Result.Success)
          {
            createdVmCount++;
            createdVms.Add(task.Result.ResultObj);
          }
          else
          {
            resultMessage += task.Result.Message + "\n";
          }
        }
      }

      // Any shortfall, including hosts still running at the timeout, returns a failure, while
      // still passing the VMs that were created.
      if (createdVmCount != count) return new Hydra.Result(false, $"A specific number of new hosts have been created ({createdVmCount}) but not all session hosts become online after a timeout. Please check you session hosts and deployed virtual machines. Messages: {resultMessage}", createdVms);
      return new Hydra.Result(true, $"A specific number of new hosts have been created ({createdVmCount})", createdVms);
    }



    }
}

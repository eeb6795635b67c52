/*
 * Helpers for imaging actions that record progress, clean up temporary Azure resources and remove
 * an HCI gallery image. Progress messages go both to the logger and into the action's Result text,
 * which is saved through the repository on every call. The cleanup routine deletes each temporary
 * resource in its own try block and reports failures through the same logging helper instead of
 * throwing. Each reported failure therefore also rewrites the stored action.
 */
using Azure;
using Azure.Core;
using Azure.ResourceManager;
using Azure.ResourceManager.Compute;
using Azure.ResourceManager.Hci;
using Azure.ResourceManager.Network;
using Azure.ResourceManager.Resources;
using Hydra;
using HydraShared;
using static HydraShared.AuthenticationEngine;
using static HydraShared.Config;
using HydraShared.Entities;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;
using Action = HydraShared.Entities.Action;

namespace WorkerEngine
{
    public static partial class ActionEngine
    {
        /// <summary>
        /// Level 0 logs as information, 1 as warning, and any other value as error. A missing
        /// template VM only drops the name prefix from the message.
        /// </summary>
        private static async Task ActionLogAsync(string message, DateTime startTime, (Azure.Response<VirtualMachineResource> templateVmArm, Action action, Correlation correlation) arg, int level = 0)
        {
            var ts = DateTime.UtcNow - startTime;
            // Elapsed time uses the Hours, Minutes and Seconds components, so days are dropped; 1h
            // 2m 5s becomes "01:02:05: ". The stamp goes only into Result, not to the logger.
            string logMessage = GlobalConfig.LogInsideTimeStamps ? $"{ts.Hours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}: " : "";
            try
            {
                // Logger exceptions are swallowed, so the Result update and save below still
                // happen.
                if (level == 0)
                    _logger.LogInformation(arg.templateVmArm?.Value?.Data?.Name + ": " + message, arg.action.Scene, arg.correlation);
                else if (level == 1)
                    _logger.LogWarning(arg.templateVmArm?.Value?.Data?.Name + ": " + message, arg.action.Scene, arg.correlation);
                else
                    _logger.LogError(arg.templateVmArm?.Value?.Data?.Name + ": " + message, arg.action.Scene, arg.correlation);
            }
            catch (Exception) { }

            // Result keeps growing with one line per call, and the whole action is saved each
            // time.
            arg.action.Result = arg.action.Result + logMessage + message + "\n";
            await Repository.ActionSetOrUpdateAsync(arg.action);
        }

        /// <summary>
        /// The VM is deleted first, and each later step runs even if an earlier one failed. A null
        /// resource argument throws on .Value, and that exception is caught like any other failure.
        /// </summary>
        private static async Task ActionDeleteResourcesAsync((Azure.Response<VirtualMachineResource> tempVm, Azure.Response<VirtualMachineResource> templateVmArm, ArmOperation<NetworkInterfaceResource> tempNicArm, ArmOperation<SnapshotResource> snapshotArm, ArmOperation<ManagedDiskResource> tempDiskArm, AuthenticationScene authScene, Action action, DateTime startTime, Correlation correlation) arg)
        {
            // vm
            try { await arg.tempVm.Value.DeleteAsync(WaitUntil.Completed); } catch (Exception ex) { await ActionLogAsync($"Cannot delete the temporary VM: {ex.Message}", arg.startTime, (arg.templateVmArm, arg.action, arg.correlation), 1); }

            // temp nic
            try
            {
                // Errors from this first NIC attempt are ignored because the NIC is tried again
                // below.
                await arg.tempNicArm.Value.DeleteAsync(WaitUntil.Completed);
            }
            catch { }

            // snapshot
            try
            {
                await arg.snapshotArm.Value.DeleteAsync(WaitUntil.Completed);
            }
            catch (Exception ex)
            {
                await ActionLogAsync($"Cannot delete the snapshot: {ex.Message}", arg.startTime, (arg.templateVmArm, arg.action, arg.correlation), 1);
            }

            // temp disk
            try
            {
                await arg.tempDiskArm.Value.DeleteAsync(WaitUntil.Completed);
            }
            catch (Exception ex)
            {
                await ActionLogAsync($"Cannot delete the temporary disk: {ex.Message}", arg.startTime, (arg.templateVmArm, arg.action, arg.correlation), 1);
            }

            // Wait for 3 minutes for the NIC to be deleted after the vm has been deleted
            if (arg.tempNicArm != null && arg.tempNicArm.HasValue)
            {
                try
                {
                    await arg.tempNicArm.Value.DeleteAsync(Azure.WaitUntil.Completed);
                }
                catch (Exception ex)
                {
                    // The exception goes to the authentication scene before its message is
                    // examined.
                    await arg.authScene.ServicePrincipalInvalidLoggingTest(ex);
                    // An error message containing "seconds" is treated as a request to wait. The
                    // code then sleeps 181,000 ms, which is three minutes plus one second, and
                    // retries exactly once. Both NIC failure paths log at information level.
                    if (ex.Message.Contains("seconds"))
                    {
                        await ActionLogAsync($"Have to wait for 3 minutes before the NIC can be deleted", arg.startTime, (arg.templateVmArm, arg.action, arg.correlation), 0);
                        await Task.Delay(3 * 60 * 1000 + 1000);
                        try
                        {
                            await arg.tempNicArm.Value.DeleteAsync(Azure.WaitUntil.Completed);
                        }
                        catch (Exception exDelNic)
                        {
                            await ActionLogAsync($"Cannot delete NIC: {exDelNic.Message}", arg.startTime, (arg.templateVmArm, arg.action, arg.correlation), 0);
                        }
                    }
                    else
                    {
                        await ActionLogAsync($"Cannot delete NIC: {ex.Message}", arg.startTime, (arg.templateVmArm, arg.action, arg.correlation), 0);
                    }
                }
            }
        }

        /// <summary>
        /// The image is looked up by name in the given resource group, and nothing happens if it
        /// does not exist. Exceptions from the lookup or the delete reach the caller.
        /// </summary>
        private static async Task ActionDeleteHciImageAsync((GeneralResourceClassSimple image, Response<ResourceGroupResource> rgHciImage) arg)
        {
            Azure.ResourceManager.Hci.GalleryImageCollection rgHciImageCollection = arg.rgHciImage.Value.GetGalleryImages();
            var hciImage = await rgHciImageCollection.GetIfExistsAsync(arg.image.Name);
            if (hciImage != null && hciImage.HasValue)
            {
                await hciImage.Value.DeleteAsync(WaitUntil.Completed);
            }
        }
    }
}

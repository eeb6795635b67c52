/*
 * Runs the imaging actions end to end against the Engine fixture's Azure resource group, checking
 * the results, tags, retention and cleanup they leave behind. The actions covered are imaging a
 * template VM into a managed image or a gallery version, and capturing a VM into a named gallery
 * definition. ImageAsync fixes the image resource group and wraps each configuration in an
 * ImagingVm action that the fixture runs to its end state. DefinitionAsync first makes sure the
 * gallery exists and then adds a generalized Windows definition. Assertions read back Azure
 * resources, recorded run-command calls and database actions.
 */
using HydraShared.DB;
using HydraShared.Entities;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Xunit;
using Action = HydraShared.Entities.Action;

namespace WorkerEngine.Tests
{
    /// <summary>
    /// Imaging of a template VM to a managed image or an Azure Compute gallery, and VM capture into a gallery definition
    /// </summary>
    [Collection("Engine")]
    public class ImagingTests
    {
        /// <summary>
        /// Gallery resource id under the fixture's resource group. DefinitionAsync PUTs it on every
        /// call, so a test can add definitions without relying on another test having created the
        /// gallery.
        /// </summary>
        private const string Gallery = Engine.ResourceGroup + "/providers/Microsoft.Compute/galleries/gallery";
        private readonly Engine _engine;

        public ImagingTests(Engine engine)
        {
            _engine = engine;
        }

        /// <summary>
        /// Builds a Microsoft.Compute id in the fixture group; for example, Id("images", "old-1")
        /// gives "{ResourceGroup}/providers/Microsoft.Compute/images/old-1".
        /// </summary>
        private static string Id(string type, string name) => $"{Engine.ResourceGroup}/providers/Microsoft.Compute/{type}/{name}";

        /// <summary>
        /// Overwrites ImageResourceGroupId so images land in the fixture group whatever the caller
        /// set. The configuration is stored as JSON because Action.Configuration is a string.
        /// </summary>
        private Task<Action> ImageAsync(AzResourceAutomationVmImageCreation configuration)
        {
            configuration.ImageResourceGroupId = Engine.ResourceGroup;
            return _engine.RunAsync(new Action { Type = ActionType.ImagingVm, Scene = Engine.SceneId, CreatedFrom = "tester", Configuration = JsonConvert.SerializeObject(configuration) });
        }

        /// <summary>
        /// Returns the definition id taken from the PUT response. The identifier's sku is the
        /// definition name, so each name yields a distinct publisher/offer/sku triple.
        /// </summary>
        private async Task<string> DefinitionAsync(string name)
        {
            await _engine.PutAsync(Gallery, new { location = "westeurope", properties = new { } });
            var identifier = new { publisher = "contoso", offer = "avd", sku = name };
            return (await _engine.PutAsync($"{Gallery}/images/{name}", new { location = "westeurope", properties = new { osType = "Windows", osState = "Generalized", identifier } }))["id"].ToString();
        }

        [Fact]
        public async Task SessionHostIsImagedToAManagedImageAndOlderImagesRemoved()
        {
            // The single host's id, hosts[0], is later expected as the target of the PowerOn
            // action queued for the source VM.
            var (_, hosts) = await _engine.HostPoolAsync("hp-image", 1, 0);
            var vm = Id("virtualMachines", "hp-image-0");
            // Two earlier images tagged for the same source VM, with AVD.CreatedAt set to their
            // names. With ImageKeepVersions = 1, the assertions below expect only old-1 to be
            // removed while old-2 and the new image remain.
            foreach (var old in new[] { "old-1", "old-2" })
                await _engine.PutAsync(Id("images", old), new { location = "westeurope", tags = new Dictionary<string, string> { ["AVD.Create"] = "AVDAdminPro", ["AVD.SourceVM"] = vm, ["AVD.CreatedAt"] = old } });

            var imaged = await ImageAsync(new AzResourceAutomationVmImageCreation { VmResourceId = vm, ImageName = "hp-image", ImageKeepVersions = 1, ImageNote = "monthly" });
            Assert.True(imaged.State == ActionState.Completed, imaged.Result);
            Assert.Contains("Image ready: Image hp-image\n", imaged.Result);
            var image = await _engine.GetAsync(Id("images", "hp-image"));
            Assert.Equal(("Image", vm, "monthly"), (image["tags"]["AVD.Type"].ToString(), image["tags"]["AVD.SourceVM"].ToString(), image["tags"]["AVD.Description"].ToString()));
            Assert.Null(await _engine.GetAsync(Id("images", "old-1")));
            Assert.NotNull(await _engine.GetAsync(Id("images", "old-2")));
            // Sysprep runs with the Generalize parameter on a temporary VM whose name starts with
            // TEMP_hp-image-0_. The run command is checked against that temporary VM's id rather
            // than the source VM's.
            Assert.Contains(await _engine.ReceivedAsync("standin/runcommands"), n => n["vmId"].ToString().Contains("/TEMP_hp-image-0_") && n["parameters"][0]["value"].ToString() == "Generalize");

            await using var db = new HydraDbContext();
            // Imaging records a PowerOn action for the session host that carries the source VM id
            // as its configuration.
            Assert.True(await db.Actions.AnyAsync(n => n.Type == ActionType.PowerOn && n.TargetId == hosts[0] && n.Configuration == vm));
            // The temporary VM can still exist when the action has completed, so the VM list is
            // polled until no name starts with TEMP_.
            var vms = await Engine.WaitForAsync(async () => (await _engine.GetAsync(Engine.ResourceGroup + "/providers/Microsoft.Compute/virtualMachines"))["value"],
                n => n.All(m => !m["name"].ToString().StartsWith("TEMP_")));
            Assert.DoesNotContain(vms, n => n["name"].ToString().StartsWith("TEMP_"));
        }

        [Fact]
        public async Task GalleryGetsTheNextVersionInItsRegions()
        {
            var vm = await _engine.VmAsync("img-gallery");
            var definition = await DefinitionAsync("win11");
            // With version 1.0.0 already present, the next assertion expects the patch number to
            // be raised to 1.0.1.
            await _engine.PutAsync(definition + "/versions/1.0.0", new { location = "westeurope", properties = new { } });

            var imaged = await ImageAsync(new AzResourceAutomationVmImageCreation { VmResourceId = vm, ImageName = "img-gallery", SharedImageGalleryDefinitionId = definition, SharedImageGalleryDefinitionIdRegions = { "northeurope" } });
            Assert.True(imaged.State == ActionState.Completed, imaged.Result);
            Assert.Contains("Creating image to shared image definition win11 with version name 1.0.1", imaged.Result);
            // The version's target regions hold the requested northeurope plus the definition's
            // own westeurope, in that order.
            var regions = (await _engine.GetAsync(definition + "/versions/1.0.1"))["properties"]["publishingProfile"]["targetRegions"].Select(n => n["name"].ToString());
            Assert.Equal(new[] { "northeurope", "westeurope" }, regions);
        }

        [Fact]
        public async Task ImagingFailsForTrustedLaunchWithoutDefinitionAndCleansUpAfterAFailingScript()
        {
            var trusted = await _engine.VmAsync("img-trusted");
            // An OS disk named after the VM with securityType TrustedLaunch marks the VM as
            // secure-boot enabled. With no gallery definition given, the action is refused with
            // state Error and never reaches the script.
            await _engine.PutAsync(Id("disks", "img-trusted-osdisk"), new { location = "westeurope", sku = new { name = "Standard_LRS" }, properties = new { securityProfile = new { securityType = "TrustedLaunch" } } });
            var refused = await ImageAsync(new AzResourceAutomationVmImageCreation { VmResourceId = trusted, ImageName = "img-trusted" });
            Assert.Equal(ActionState.Error, refused.State);
            Assert.Contains("The VM is secure-boot-enabled. Please select a secure-boot-enabled Gallery definition", refused.Result);
            Assert.EndsWith("Error message: No secure-boot enabled image definition configured", refused.Result);

            var vm = await _engine.VmAsync("img-failing");
            // The image-processing script is overwritten in the test output folder and restored in
            // the finally block. Tests in the "Engine" xUnit collection run one at a time, so no
            // other test sees the altered script.
            var script = Path.Combine(AppContext.BaseDirectory, "Scripts", "SYDELIX-WVD-Image-Processing.ps1");
            var original = await File.ReadAllTextAsync(script);
            try
            {
                // Write-Error makes the script report a failure. The action is then expected to
                // end as Failed and to log its cleanup step.
                await File.WriteAllTextAsync(script, "Write-Error \"sysprep failed\"");
                var failed = await ImageAsync(new AzResourceAutomationVmImageCreation { VmResourceId = vm, ImageName = "img-failing" });
                Assert.Equal(ActionState.Failed, failed.State);
                Assert.Contains("An error occurred running the script: sysprep failed\nCleaning up\n", failed.Result);

                // the script leaves the temporary VM running and it is deallocated instead
                await File.WriteAllTextAsync(script, "Write-Output \"sysprep started\"");
                // Not awaited, so the test can change the temporary VM while the action is still
                // waiting on it.
                var stuck = ImageAsync(new AzResourceAutomationVmImageCreation { VmResourceId = await _engine.VmAsync("img-stuck"), ImageName = "img-stuck" });
                // Polls the recorded run commands until one targets the TEMP_img-stuck_ VM, which
                // gives the temporary VM's id.
                var runs = await Engine.WaitForAsync(() => _engine.ReceivedAsync("standin/runcommands"), n => n.Any(m => m["vmId"].ToString().Contains("/TEMP_img-stuck_")));
                var temp = await _engine.GetAsync(runs.First(m => m["vmId"].ToString().Contains("/TEMP_img-stuck_"))["vmId"].ToString());
                temp["properties"]["instanceView"]["statuses"].First(n => n["code"].ToString().StartsWith("PowerState/"))["code"] = "PowerState/deallocated";
                await _engine.PutAsync(temp["id"].ToString(), temp);
                Assert.Equal(ActionState.Failed, (await stuck).State);
                Assert.Contains("The temporary VM was not powered off by the generalizing script (power state: Deallocated)", (await stuck).Result);
                Assert.Null(await _engine.GetAsync(temp["id"].ToString()));
            }
            finally
            {
                await File.WriteAllTextAsync(script, original);
            }
            // The failed run must leave no TEMP_img-failing snapshot and no image behind.
            var left = (await _engine.GetAsync(Engine.ResourceGroup + "/providers/Microsoft.Compute/snapshots"))["value"];
            Assert.DoesNotContain(left, n => n["name"].ToString().StartsWith("TEMP_img-failing"));
            Assert.Null(await _engine.GetAsync(Id("images", "img-failing")));
        }

        [Fact]
        public async Task VmIsCapturedIntoTheNamedDefinition()
        {
            var vm = await _engine.VmAsync("img-capture");
            var definition = await DefinitionAsync("capture");
            // Builds a VmCreateImage action for the VM that carries a definition name and version
            // 2.0.0. The name "capture" matches the definition created above, and "missing"
            // matches none, which ends in Error with "Done with error".
            Action Capture(string name) => new() { Type = ActionType.VmCreateImage, Scene = Engine.SceneId, ResourceId = vm, Configuration = JsonConvert.SerializeObject(new { galleryDefName = name, galleryDefVersionName = "2.0.0" }) };

            var captured = await _engine.RunAsync(Capture("capture"));
            Assert.Equal((ActionState.Done, "Successfully done\n"), (captured.State, captured.Result));
            Assert.Equal(vm, (await _engine.GetAsync(definition + "/versions/2.0.0"))["properties"]["storageProfile"]["source"]["virtualMachineId"].ToString());

            var missing = await _engine.RunAsync(Capture("missing"));
            Assert.Equal((ActionState.Error, "Done with error\n"), (missing.State, missing.Result));
        }
    }
}

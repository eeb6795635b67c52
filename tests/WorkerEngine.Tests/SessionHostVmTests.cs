/*
 * Runs session-host actions that change the VM and its related resources through the shared Engine
 * fixture, then reads those resources back by path to check the effect. Each test creates its own
 * host pool. The names of the VM, OS disk, NIC and snapshot are built from the host name, for
 * example hp-remove-0-osdisk. Results are compared as (State, Result) tuples, so one failed assert
 * shows both values.
 */
using HydraShared.Entities;
using Newtonsoft.Json;
using Xunit;

namespace WorkerEngine.Tests
{
    /// <summary>
    /// Session-host actions that change the VM: removal, resize, snapshots, scripts
    /// </summary>
    [Collection("Engine")]
    public class SessionHostVmTests
    {
        private readonly Engine _engine;

        public SessionHostVmTests(Engine engine)
        {
            _engine = engine;
        }

        /// <summary>
        /// The name can contain slashes, as with hp-remove/sessionHosts/hp-remove-0 under a host
        /// pool, which gives the nested path.
        /// </summary>
        private static string Id(string type, string name) => $"{Engine.ResourceGroup}/providers/{type}/{name}";
        private static string Vm(string name) => Id("Microsoft.Compute/virtualMachines", name);

        [Fact]
        public async Task SessionHostIsRemovedWithOrWithoutItsVm()
        {
            var (_, hosts) = await _engine.HostPoolAsync("hp-remove", 2, 0);
            var withVm = await _engine.RunAsync(ActionType.SessionHostRemoveWithVm, hosts[0]);
            Assert.Equal((ActionState.Completed, "hp-remove-0: Session host and VM removed"), (withVm.State, withVm.Result));
            // Once a host is removed together with its VM, all four lookups return null: the
            // session host, the VM, the OS disk and the NIC.
            Assert.Equal(new object[] { null, null, null, null }, new object[]
            {
                await _engine.GetAsync(Id("Microsoft.DesktopVirtualization/hostPools", "hp-remove/sessionHosts/hp-remove-0")), await _engine.GetAsync(Vm("hp-remove-0")),
                await _engine.GetAsync(Id("Microsoft.Compute/disks", "hp-remove-0-osdisk")), await _engine.GetAsync(Id("Microsoft.Network/networkInterfaces", "hp-remove-0-nic"))
            });

            var withoutVm = await _engine.RunAsync(ActionType.SessionHostRemoveWithoutVm, hosts[1]);
            Assert.Equal((ActionState.Completed, "hp-remove-1: Session host removed"), (withoutVm.State, withoutVm.Result));
            Assert.Null(await _engine.GetAsync(Id("Microsoft.DesktopVirtualization/hostPools", "hp-remove/sessionHosts/hp-remove-1")));
            // Removing without the VM drops only the session host and leaves the VM in place.
            Assert.NotNull(await _engine.GetAsync(Vm("hp-remove-1")));
        }

        [Fact]
        public async Task VmAndOsDiskAreResized()
        {
            var (_, hosts) = await _engine.HostPoolAsync("hp-resize", 1, 0);
            var nothing = await _engine.RunAsync(ActionType.SessionHostResize, hosts[0], "{}");
            Assert.Equal((ActionState.Completed, "Nothing todo"), (nothing.State, nothing.Result));

            var resized = await _engine.RunAsync(ActionType.SessionHostResize, hosts[0], JsonConvert.SerializeObject(new { VmSize = "Standard_D4s_v3", DiskSizeGb = 256 }));
            // Each step writes one line before it runs and one line with its outcome. Every line
            // ends with \n, including the last.
            Assert.Equal("Resizing VM to Standard_D4s_v3\nResizing VM: hp-resize-0: VM resized to Standard_D4s_v3\nResizing OS disk to 256 GByte\nResizing OS disk: hp-resize-0: OS disk resized to 256 GByte\n", resized.Result);
            Assert.Equal(ActionState.Completed, resized.State);
            Assert.Equal("Standard_D4s_v3", (await _engine.GetAsync(Vm("hp-resize-0")))["properties"]["hardwareProfile"]["vmSize"].ToString());

            // VmResize and VmOsDiskResize take a plain string instead of JSON: a size name, or a
            // number of GByte.
            Assert.Equal(ActionState.Completed, (await _engine.RunAsync(ActionType.VmResize, hosts[0], "Standard_D8s_v3")).State);
            Assert.Equal("Standard_D8s_v3", (await _engine.GetAsync(Vm("hp-resize-0")))["properties"]["hardwareProfile"]["vmSize"].ToString());
            Assert.Equal(ActionState.Completed, (await _engine.RunAsync(ActionType.VmOsDiskResize, hosts[0], "512")).State);
            Assert.Equal(512, (int)(await _engine.GetAsync(Id("Microsoft.Compute/disks", "hp-resize-0-osdisk")))["properties"]["diskSizeGB"]);
            var smaller = await _engine.RunAsync(ActionType.VmOsDiskResize, hosts[0], "128");
            // Going from 512 to 128 GByte is refused with Error, because the OS disk can only be
            // enlarged.
            Assert.Equal((ActionState.Error, "hp-resize-0: Resizing the OS disk failed: The OS disk has 512 GByte and can only be enlarged"), (smaller.State, smaller.Result));
        }

        [Fact]
        public async Task OsDiskIsRestoredFromItsSnapshot()
        {
            var (_, hosts) = await _engine.HostPoolAsync("hp-snap", 1, 0);
            var missing = await _engine.RunAsync(ActionType.SessionHostRestoreManagedSnapShot, hosts[0]);
            // Before any snapshot exists, restore ends in Failed rather than Error, and the
            // message names the expected snapshot hp-snap-0-snapshot.
            Assert.Equal((ActionState.Failed, "hp-snap-0: Restoring the snapshot failed: No snapshot hp-snap-0-snapshot found"), (missing.State, missing.Result));

            Assert.Equal(ActionState.Completed, (await _engine.RunAsync(ActionType.SessionHostCreateManagedSnapShot, hosts[0])).State);
            var snapshot = await _engine.GetAsync(Id("Microsoft.Compute/snapshots", "hp-snap-0-snapshot"));
            // The snapshot must come from this VM's OS disk.
            Assert.Equal(Id("Microsoft.Compute/disks", "hp-snap-0-osdisk"), snapshot["properties"]["creationData"]["sourceResourceId"].ToString());

            var restored = await _engine.RunAsync(ActionType.SessionHostRestoreManagedSnapShot, hosts[0]);
            Assert.Equal(ActionState.Completed, restored.State);
            var vm = await _engine.GetAsync(Vm("hp-snap-0"));
            // The OS disk is found through the VM's reference, since restore attaches a disk
            // created from the snapshot. The VM is expected to be running afterwards.
            var disk = await _engine.GetAsync(vm["properties"]["storageProfile"]["osDisk"]["managedDisk"]["id"].ToString());
            Assert.Equal(snapshot["id"].ToString(), disk["properties"]["creationData"]["sourceResourceId"].ToString());
            Assert.Equal("PowerState/running", Engine.PowerState(vm));
        }

        [Fact]
        public async Task ScriptFromTheDatabaseRunsOnTheVm()
        {
            var (_, hosts) = await _engine.HostPoolAsync("hp-script", 1, 0);
            var script = new Script { Id = Guid.NewGuid(), Name = "Hello", Content = "Write-Output \"Hello from the host\"" };
            // The script is stored in the database first, and the action's configuration carries
            // only its id.
            await Repository.ScriptSetOrUpdateAsync(script);
            var run = await _engine.RunAsync(ActionType.SessionHostScriptOrCollectionStart, hosts[0], script.Id.ToString());
            Assert.Equal((ActionState.Completed, "hp-script-0: Hello: Hello from the host"), (run.State, run.Result));
            // The recorded run command for this VM must hold the stored script content as its
            // first script line.
            Assert.Contains(await _engine.ReceivedAsync("standin/runcommands"), n => n["vmId"].ToString() == Vm("hp-script-0") && n["script"][0].ToString() == script.Content);

            var unknown = Guid.NewGuid().ToString();
            var failed = await _engine.RunAsync(ActionType.SessionHostScriptOrCollectionStart, hosts[0], unknown);
            // An unknown id ends in Failed, and the message names the missing id.
            Assert.Equal((ActionState.Failed, $"hp-script-0: Script or collection {unknown} not found"), (failed.State, failed.Result));
        }
    }
}

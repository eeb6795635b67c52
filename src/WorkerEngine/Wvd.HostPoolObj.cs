/*
 * Holds one host pool's in-memory state and rebuilds it from Azure. RefreshAsync lists the pool's
 * session hosts and each host's user sessions through the AvdArmClient, matches each one to a
 * database row, and reuses the existing SessionHostObj or UserSessionSessionObj for that row id,
 * so the same objects carry the fresh data. The lists are swapped whole, never edited in place,
 * and Remove builds new lists too. RefreshAsync only changes tracked rows on db; they persist only
 * if the caller saves db.
 */
using Azure.ResourceManager;
using HydraShared;
using HydraShared.DB;
using HydraShared.Entities;
using HydraShared.V2;
using Newtonsoft.Json;

namespace WorkerEngine
{
    public partial class Wvd
    {
        /// <summary>
        /// A host pool of the scene with its session hosts and user sessions
        /// </summary>
        public partial class HostPoolObj
        {
            public HostPoolObj(Wvd wvd, Guid id)
            {
                Wvd = wvd;
                Id = id;
            }

            public Wvd Wvd { get; }
            public Guid Id { get; }
            public HostPoolV2 HostPoolV2Obj { get; set; }
            public HostPoolConfiguration ConfigurationObj { get; set; } = new();
            public List<SessionHostObj> SessionHostsObj { get; private set; } = new();
            public List<UserSessionSessionObj> UsersObj { get; private set; } = new();

            /// <summary>
            /// The session hosts of the pool are managed by Azure (session host configuration)
            /// </summary>
            public bool IsAutomanagedByAvd => string.Equals(HostPoolV2Obj?.Properties?.ManagementType, "Automated", StringComparison.OrdinalIgnoreCase);

            /// <summary>
            /// Linear search that returns null when the last refresh loaded no host with that row
            /// id.
            /// </summary>
            public SessionHostObj GetSessionHostObjById(Guid id)
            {
                return SessionHostsObj.FirstOrDefault(n => n.Id == id);
            }

            internal async Task RefreshAsync(HydraDbContext db, AvdArmClient avd, ArmClient client, DateTime now)
            {
                var sessionHosts = new List<SessionHostObj>();
                var users = new List<UserSessionSessionObj>();
                // Each host is matched to its row by resource id, compared in lower case.
                // StoredAsync is given that match and a factory for a new row with a fresh Guid.
                foreach (var sessionHostJson in await avd.ListAsync(HostPoolV2Obj.Id + "/sessionHosts"))
                {
                    var sessionHostV2 = sessionHostJson.ToObject<SessionHostV2>();
                    var entity = await StoredAsync(db.SessionHosts, n => n.Scene == Wvd.SceneId && n.ResourceId.ToLower() == sessionHostV2.Id.ToLower(),
                        () => new SessionHostEntity { Id = Guid.NewGuid(), Scene = Wvd.SceneId, ResourceId = sessionHostV2.Id });
                    // Only hosts present in this listing go into the new list, so hosts gone from
                    // Azure drop out at the swap.
                    var sessionHost = GetSessionHostObjById(entity.Id) ?? new SessionHostObj(this, entity.Id);
                    // A null Advanced column becomes "", which Newtonsoft deserialises to null;
                    // that null is replaced by empty settings.
                    sessionHost.AdvancedObj = JsonConvert.DeserializeObject<SessionHostAdvanced>(entity.Advanced ?? "") ?? new SessionHostAdvanced();
                    // This is set before the host's RefreshAsync because that call reads the VM
                    // through VmResourceId.
                    sessionHost.VmResourceId = sessionHost.AdvancedObj.AltVmResourceId ?? sessionHostV2.Properties.ResourceId;
                    await sessionHost.RefreshAsync(sessionHostV2, client);
                    entity.HostPoolId = Id;
                    entity.VmResourceId = sessionHost.VmResourceId;
                    entity.LastSeenUtc = now;
                    sessionHosts.Add(sessionHost);

                    // Each host needs its own listing call for its user sessions.
                    foreach (var userSessionJson in await avd.ListAsync(sessionHostV2.Id + "/userSessions"))
                    {
                        var userSessionV2 = userSessionJson.ToObject<UserSessionV2>();
                        var userEntity = await StoredAsync(db.UserSessions, n => n.Scene == Wvd.SceneId && n.ResourceId.ToLower() == userSessionV2.Id.ToLower(),
                            () => new UserSessionEntity { Id = Guid.NewGuid(), Scene = Wvd.SceneId, ResourceId = userSessionV2.Id });
                        userEntity.HostPoolId = Id;
                        userEntity.Upn = userSessionV2.Properties.UserPrincipalName;
                        userEntity.LastSeenUtc = now;
                        // The previous session object is reused by row id but is tied to the host
                        // object of this refresh.
                        var userSession = UsersObj.FirstOrDefault(n => n.Id == userEntity.Id) ?? new UserSessionSessionObj(sessionHost, userEntity.Id);
                        userSession.UserSessionV2Obj = userSessionV2;
                        users.Add(userSession);
                    }
                }
                // The lists are assigned only after the whole loop, so an exception partway
                // through leaves the previous lists in place.
                SessionHostsObj = sessionHosts;
                UsersObj = users;
            }

            internal void Remove(SessionHostObj sessionHost)
            {
                // This builds a new list rather than removing in place, so a list already handed
                // out is not changed under its reader.
                SessionHostsObj = SessionHostsObj.Where(n => n != sessionHost).ToList();
            }

            internal void Remove(UserSessionSessionObj userSession)
            {
                UsersObj = UsersObj.Where(n => n != userSession).ToList();
            }
        }
    }
}

/*
 * Adds to the Azure compute storage-account-type string enum an extra value that it gets by
 * parsing "Ephemeral_Disk".
 */
using Microsoft.Azure.Management.Compute.Fluent.Models;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core;

namespace WorkerEngine
{
    public class StorageAccountTypeEphemeral : StorageAccountTypes
    {
        public StorageAccountTypeEphemeral():base()
        { }

        /// <summary>
        /// The new modifier hides any inherited member of this name.
        /// </summary>
        public static new readonly StorageAccountTypes Ephemeral = Parse("Ephemeral_Disk");

    }
}

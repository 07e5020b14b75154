// Stands in for the Windows Runtime off Windows: Windows' app-package registry, which holds no packages
// off Windows, so that both look-ups find none.
using System.Collections.Generic;
using System.Linq;
using Windows.ApplicationModel;

namespace Windows.ApplicationModel
{
    public struct PackageVersion
    {
        public ushort Major;
        public ushort Minor;
        public ushort Build;
        public ushort Revision;
    }

    public sealed class PackageId
    {
        private PackageId()
        {
        }

        /// <summary>
        /// Only Version is exposed here; Windows' PackageId also carries the name, publisher,
        /// architecture and family name.
        /// </summary>
        public PackageVersion Version { get; }
    }

    public sealed class Package
    {
        private Package()
        {
        }

        public PackageId Id { get; }

        public Windows.Storage.StorageFolder InstalledLocation { get; }
    }
}

namespace Windows.Storage
{
    public sealed class StorageFolder
    {
        private StorageFolder()
        {
        }

        public string Path { get; }
    }
}

namespace Windows.Management.Deployment
{
    public sealed class PackageManager
    {
        public IEnumerable<Package> FindPackagesForUser(string userSecurityId, string packageFamilyName)
        {
            return Enumerable.Empty<Package>();
        }

        public IEnumerable<Package> FindPackages(string packageFamilyName)
        {
            return Enumerable.Empty<Package>();
        }
    }
}

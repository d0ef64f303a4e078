using System;
using System.Collections.Generic;
using System.Linq;
using CASPartResource;
using s4pi.Interfaces;
using s4pi.Package;
using s4pi.WrapperDealer;
using SolneNia.Core;
using SolneNia.Data.FileDb;

namespace SolneNia.Data
{
    /// <summary>A resource that a provider found. Its data is read again each time it is asked for.</summary>
    public class ResourceItem : IResourceKey
    {
        private readonly Func<AResource> read;

        public ResourceItem(IResourceKey key, Func<AResource> read)
        {
            ResourceType = key.ResourceType;
            ResourceGroup = key.ResourceGroup;
            Instance = key.Instance;
            this.read = read;
        }

        public uint ResourceType { get; }
        public uint ResourceGroup { get; }
        public ulong Instance { get; }
        public AResource Data => read();

        /// <summary>A CAS part's name; for other resources, the key in hex.</summary>
        public string Name => ResourceType == ResourceTypes.CASP ? ((CASPartResourceTS4)Data).Name : $"{ResourceType:X8}-{ResourceGroup:X8}-{Instance:X16}";
    }

    public interface IResourceProvider
    {
        IEnumerable<ResourceItem> FindAll(uint type, uint? group = null, ulong? instance = null);
        IEnumerable<ResourceItem> FindAllByType(uint type);
        ResourceItem Find(uint type, uint group, ulong instance);
        ResourceItem Find(IResourceKey key);
    }

    public abstract class ResourceProvider : IResourceProvider
    {
        /// <summary>Every resource of the type, read when the result is enumerated.</summary>
        protected abstract IEnumerable<ResourceItem> All(uint type);

        public IEnumerable<ResourceItem> FindAll(uint type, uint? group = null, ulong? instance = null) =>
            All(type).Where(x => (group == null || x.ResourceGroup == group) && (instance == null || x.Instance == instance));

        public IEnumerable<ResourceItem> FindAllByType(uint type) => FindAll(type);

        public ResourceItem Find(uint type, uint group, ulong instance) => FindAll(type, group, instance).FirstOrDefault();

        public ResourceItem Find(IResourceKey key) => Find(key.ResourceType, key.ResourceGroup, key.Instance);
    }

    /// <summary>One package, as it is at each look-up: what is added, replaced or deleted later is what it finds.</summary>
    public class PackageResourceProvider : ResourceProvider
    {
        private readonly IPackage package;

        public PackageResourceProvider(IPackage package) { this.package = package; }

        protected override IEnumerable<ResourceItem> All(uint type)
        {
            foreach (var entry in package.GetResourceList.Where(e => e.ResourceType == type))
                yield return new ResourceItem(entry, () => WrapperDealer.GetResource(0, package, entry));
        }
    }

    /// <summary>The game's files that a Sims4FileTable indexed.</summary>
    public class FiletableResourceProvider : ResourceProvider
    {
        private readonly Sims4FileTable table;
        private readonly Dictionary<string, IPackage> open = new Dictionary<string, IPackage>();

        public FiletableResourceProvider(Sims4FileTable table) { this.table = table; }

        /// <summary>Keeps the packages that it opened open.</summary>
        public bool Caching { get; set; }

        protected override IEnumerable<ResourceItem> All(uint type) =>
            table.Entries.Where(e => e.ResourceType == type).Select(e => new ResourceItem(e, () => Read(e)));

        private AResource Read(TableEntry e)
        {
            IPackage package;
            lock (open)
                if (!open.TryGetValue(e.Package, out package))
                {
                    package = Package.OpenPackage(0, e.Package);
                    if (Caching) open[e.Package] = package;
                }
            try
            {
                return WrapperDealer.GetResource(0, package, package.Find(x => x.ResourceType == e.ResourceType && x.ResourceGroup == e.ResourceGroup && x.Instance == e.Instance));
            }
            finally
            {
                if (!Caching) package.Dispose();
            }
        }
    }
}

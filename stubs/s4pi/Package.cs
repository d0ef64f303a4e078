// Stand-in for the s4pi package library: packages, resource keys and the wrapper registry.
// A package is kept in a plain layout of its own ("PKG1", a count, then type, group, instance,
// length and bytes of each resource), not in the game's DBPF format.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using s4pi.Interfaces;

namespace s4pi.Interfaces
{
    /// <summary>
    /// Keeps each package as an in-memory list. AddResource copies the stream's bytes, but returns
    /// null and stores nothing when rejectDups finds the same type, group and instance. Find gives
    /// the first match in insertion order, and GetResource wraps the stored bytes in a read-only
    /// stream. WrapperDealer.GetResource picks a wrapper by resource type alone, or DefaultResource
    /// for raw bytes, and that wrapper reads the stream at once. So a later ReplaceResource shows
    /// only in a fresh GetResource call.
    /// </summary>
    public interface IResourceKey
    {
        uint ResourceType { get; }
        uint ResourceGroup { get; }
        ulong Instance { get; }
    }

    public interface IResourceIndexEntry : IResourceKey { }

    public class TGIBlock : IResourceKey
    {
        public TGIBlock(uint type, uint group, ulong instance)
        {
            ResourceType = type;
            ResourceGroup = group;
            Instance = instance;
        }

        public uint ResourceType { get; }
        public uint ResourceGroup { get; }
        public ulong Instance { get; }

        public static TGIBlock Read(BinaryReader r) => new TGIBlock(r.ReadUInt32(), r.ReadUInt32(), r.ReadUInt64());

        public void Write(BinaryWriter w)
        {
            w.Write(ResourceType);
            w.Write(ResourceGroup);
            w.Write(Instance);
        }
    }

    public abstract class AResource
    {
        public abstract byte[] AsBytes { get; }

        protected static byte[] ReadAll(Stream s)
        {
            var ms = new MemoryStream();
            s.CopyTo(ms);
            return ms.ToArray();
        }

        protected static byte[] Write(Action<BinaryWriter> write)
        {
            var ms = new MemoryStream();
            write(new BinaryWriter(ms));
            return ms.ToArray();
        }
    }

    public interface IPackage : IDisposable
    {
        List<IResourceIndexEntry> GetResourceList { get; }
        IResourceIndexEntry Find(Predicate<IResourceIndexEntry> match);
        IResourceIndexEntry AddResource(IResourceKey key, Stream stream, bool rejectDups);
        void ReplaceResource(IResourceIndexEntry entry, AResource resource);
        void DeleteResource(IResourceIndexEntry entry);
        Stream GetResource(IResourceIndexEntry entry);
        void SaveAs(string path);
    }
}

namespace s4pi.Package
{
    public class Package : IPackage
    {
        private const string Magic = "PKG1";

        private class Entry : TGIBlock, IResourceIndexEntry
        {
            public Entry(IResourceKey key, byte[] data) : base(key.ResourceType, key.ResourceGroup, key.Instance) { Data = data; }
            public byte[] Data;
        }

        private readonly List<Entry> entries = new List<Entry>();

        public static IPackage NewPackage(int apiVersion) => new Package();

        /// <summary>Reads the whole file, so the file is not held open.</summary>
        public static IPackage OpenPackage(int apiVersion, string path, bool readWrite = false)
        {
            var package = new Package();
            using (var r = new BinaryReader(File.OpenRead(path)))
            {
                if (new string(r.ReadChars(4)) != Magic) throw new InvalidDataException(path + " is not a package");
                for (int n = r.ReadInt32(); n > 0; n--)
                    package.entries.Add(new Entry(TGIBlock.Read(r), r.ReadBytes(r.ReadInt32())));
            }
            return package;
        }

        public List<IResourceIndexEntry> GetResourceList => entries.ToList<IResourceIndexEntry>();

        public IResourceIndexEntry Find(Predicate<IResourceIndexEntry> match) => entries.Find(match);

        public IResourceIndexEntry AddResource(IResourceKey key, Stream stream, bool rejectDups)
        {
            if (rejectDups && Find(e => e.ResourceType == key.ResourceType && e.ResourceGroup == key.ResourceGroup && e.Instance == key.Instance) != null)
                return null;
            var ms = new MemoryStream();
            stream.CopyTo(ms);
            var entry = new Entry(key, ms.ToArray());
            entries.Add(entry);
            return entry;
        }

        public void ReplaceResource(IResourceIndexEntry entry, AResource resource) => ((Entry)entry).Data = resource.AsBytes;

        public void DeleteResource(IResourceIndexEntry entry) => entries.Remove((Entry)entry);

        public Stream GetResource(IResourceIndexEntry entry) => new MemoryStream(((Entry)entry).Data, false);

        public void SaveAs(string path)
        {
            using (var w = new BinaryWriter(File.Create(path)))
            {
                w.Write(Magic.ToCharArray());
                w.Write(entries.Count);
                foreach (var e in entries)
                {
                    e.Write(w);
                    w.Write(e.Data.Length);
                    w.Write(e.Data);
                }
            }
        }

        public void Dispose() => entries.Clear();
    }
}

namespace s4pi.WrapperDealer
{
    /// <summary>A resource that no wrapper reads: its bytes as they are.</summary>
    public class DefaultResource : AResource
    {
        private readonly byte[] data;
        public DefaultResource(int apiVersion, Stream s) { data = ReadAll(s); }
        public override byte[] AsBytes => data;
    }

    public static class WrapperDealer
    {
        private static readonly Dictionary<uint, Func<Stream, AResource>> wrappers = new Dictionary<uint, Func<Stream, AResource>>
        {
            [0x034AEECB] = s => new CASPartResource.CASPartResourceTS4(0, s),
            [0x015A1849] = s => new meshExpImp.ModelBlocks.GeometryResource(0, s),
            [0x3453CF95] = s => new ImageResource.RLEResource(0, s),
            [0x6B20C4F3] = s => new Animation.ClipResource(0, s),
        };

        public static AResource GetResource(int apiVersion, IPackage package, IResourceIndexEntry entry)
        {
            var s = package.GetResource(entry);
            return wrappers.TryGetValue(entry.ResourceType, out var wrapper) ? wrapper(s) : new DefaultResource(apiVersion, s);
        }
    }
}

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using s4pi.Interfaces;
using s4pi.Package;
using SolneNia.Core;

namespace SolneNia.Data.FileDb
{
    /// <summary>A game product and the folder where it is installed.</summary>
    public class Product
    {
        public string Name { get; set; }
        public string ActualLocation { get; set; }

        /// <summary>The folder exists and holds a package, in it or below it.</summary>
        public bool GamePathIsValid(string path) =>
            Directory.Exists(path) && Directory.EnumerateFiles(path, "*.package", SearchOption.AllDirectories).Any();
    }

    public class AssetPaths
    {
        public List<Product> Products { get; set; } = new List<Product>();
    }

    /// <summary>One resource of the game's files: the package that holds it and its key.</summary>
    public class TableEntry : TGIBlock
    {
        public TableEntry(string package, IResourceKey key) : base(key.ResourceType, key.ResourceGroup, key.Instance) { Package = package; }

        public string Package { get; }
    }

    /// <summary>The index of every resource in the game's packages.</summary>
    public class Sims4FileTable : INotifyPropertyChanged
    {
        public enum States { None, ProcessingPackages, Done }

        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(AssetPaths));
        private readonly string assetPathsFile;
        private States status;
        private int resourceIndex, totalResources;
        private string currentPackage;

        /// <param name="assetPathsFile">Where the game folders are kept; by default in the user's application data.</param>
        public Sims4FileTable(string assetPathsFile = null)
        {
            this.assetPathsFile = assetPathsFile ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SolneNia", "AssetPaths.xml");
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public States Status { get => status; private set => Set(ref status, value); }
        public int ResourceIndex { get => resourceIndex; private set => Set(ref resourceIndex, value); }
        public int TotalResources { get => totalResources; private set => Set(ref totalResources, value); }
        public string CurrentPackage { get => currentPackage; private set => Set(ref currentPackage, value); }

        public List<TableEntry> Entries { get; } = new List<TableEntry>();

        public IEnumerable<TableEntry> AnimationItems => Entries.Where(e => e.ResourceType == ResourceTypes.Clip);

        /// <summary>Indexes every package of each valid product folder, also in its sub-folders when <paramref name="recursive"/> is set.</summary>
        public void Init(bool recursive)
        {
            Status = States.None;
            Entries.Clear();
            ResourceIndex = 0;
            var packages = LoadAssetPaths().Products.Where(p => p.GamePathIsValid(p.ActualLocation))
                .SelectMany(p => Directory.GetFiles(p.ActualLocation, "*.package", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
                .Select(file =>
                {
                    using (var package = Package.OpenPackage(0, file))
                        return package.GetResourceList.Select(e => new TableEntry(file, e)).ToList();
                }).ToList();
            TotalResources = packages.Sum(p => p.Count);
            Status = States.ProcessingPackages;
            foreach (var package in packages)
                foreach (var entry in package)
                {
                    CurrentPackage = Path.GetFileName(entry.Package);
                    Entries.Add(entry);
                    ResourceIndex++;
                }
            Status = States.Done;
        }

        /// <summary>The saved game folders; without a saved file, the base game at its usual folder.</summary>
        public AssetPaths LoadAssetPaths()
        {
            if (!File.Exists(assetPathsFile))
                return new AssetPaths { Products = { new Product { Name = "模拟人生4", ActualLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Origin Games", "The Sims 4") } } };
            using (var stream = File.OpenRead(assetPathsFile))
                return (AssetPaths)serializer.Deserialize(stream);
        }

        public void SaveAssetPaths(AssetPaths paths)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(assetPathsFile));
            using (var stream = File.Create(assetPathsFile))
                serializer.Serialize(stream, paths);
        }

        private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}

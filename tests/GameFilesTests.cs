using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using CASPartResource;
using meshExpImp.ModelBlocks;
using s4pi.ImageResource;
using s4pi.Package;
using SolneNia.Core;
using SolneNia.Data;
using SolneNia.Data.FileDb;
using Xunit;

namespace SolneNia.Tests
{
    /// <summary>A stand-in game folder, indexed once for all tests.</summary>
    public static class Game
    {
        public static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        /// <summary>
        /// Lazy with a factory uses its thread-safe default mode, so tests running in parallel
        /// build and index the folder only once.
        /// </summary>
        private static readonly Lazy<Sims4FileTable> table = new Lazy<Sims4FileTable>(() =>
        {
            var folder = NewFolder();
            StandInGame.Write(Path.Combine(folder, "game"));
            var table = new Sims4FileTable(Path.Combine(folder, "paths.xml"));
            table.SaveAssetPaths(new AssetPaths { Products = { new Product { ActualLocation = Path.Combine(folder, "game") } } });
            table.Init(true);
            return table;
        });
        private static readonly Lazy<FiletableResourceProvider> files = new Lazy<FiletableResourceProvider>(() => new FiletableResourceProvider(Table) { Caching = true });

        public static Sims4FileTable Table => table.Value;
        public static FiletableResourceProvider Files => files.Value;

        /// <summary>
        /// For a name that is not in Parts, FindIndex gives −1, and 0x1000 + (ulong)−1 wraps to
        /// 0xFFF; Single then throws unless exactly one CAS part has that instance.
        /// </summary>
        public static ResourceItem Part(string name) => Files.FindAll(ResourceTypes.CASP, null, StandInGame.PartInstance(Array.FindIndex(StandInGame.Parts, p => p.Name == name))).Single();
    }

    public class GameFilesTests
    {
        [Fact]
        public void J1_PathsAreSavedAndLoadedAgain_AndAFolderIsValidOnlyWithPackages()
        {
            var folder = Game.NewFolder();
            var table = new Sims4FileTable(Path.Combine(folder, "sub", "paths.xml"));
            // The paths file does not exist yet, but loading must still give exactly one product.
            Assert.Single(table.LoadAssetPaths().Products);

            StandInGame.Write(Path.Combine(folder, "game"));
            var paths = table.LoadAssetPaths();
            paths.Products[0].ActualLocation = Path.Combine(folder, "game");
            table.SaveAssetPaths(paths);
            var loaded = table.LoadAssetPaths().Products.Single();
            Assert.Equal(Path.Combine(folder, "game"), loaded.ActualLocation);

            Assert.True(loaded.GamePathIsValid(loaded.ActualLocation));
            Assert.False(loaded.GamePathIsValid(Path.Combine(folder, "missing")));
            // Once SaveAssetPaths has run, sub holds paths.xml but no packages, so it must fail
            // just like a folder that does not exist.
            Assert.False(loaded.GamePathIsValid(Path.Combine(folder, "sub")));
        }

        [Fact]
        public void J2_InitIndexesEveryResource_EndsInDoneOnce_AndTheProviderServesThem()
        {
            var folder = Game.NewFolder();
            StandInGame.Write(Path.Combine(folder, "game"));
            var table = new Sims4FileTable(Path.Combine(folder, "paths.xml"));
            table.SaveAssetPaths(new AssetPaths { Products = { new Product { ActualLocation = Path.Combine(folder, "game") } } });
            // Counts Done events, and records the last ResourceIndex reported while packages are
            // being processed, to check progress at the end.
            int done = 0, lastIndex = 0;
            table.PropertyChanged += (object o, PropertyChangedEventArgs e) =>
            {
                if (table.Status == Sims4FileTable.States.Done) done++;
                else if (table.Status == Sims4FileTable.States.ProcessingPackages) lastIndex = table.ResourceIndex;
            };

            // Init(false) must leave TotalResources at 0; done is then reset so that only the Done
            // events from Init(true) are counted.
            table.Init(false);
            Assert.Equal(0, table.TotalResources);
            done = 0;
            table.Init(true);

            Assert.Equal(1, done);
            Assert.True(table.TotalResources > 0);
            // The last progress event must report the full count, so progress reaches the end.
            Assert.Equal(table.TotalResources, lastIndex);
            var provider = new FiletableResourceProvider(table);
            var casp = (CASPartResourceTS4)provider.FindAll(ResourceTypes.CASP, null, StandInGame.PartInstance(0)).Single().Data;
            Assert.Equal("yfTop_Blouse", casp.Name);
            Assert.IsType<RLEResource>(provider.Find(casp.TGIList[casp.DifussShadowKey]).Data);
        }

        [Fact]
        public void J3_EveryPartIsRead_WithItsNameAndMesh_TheUnreadableOneThrows_AndItsTextureHasThePixelsWritten()
        {
            // BrokenPart is left out here because building a CASPItem from it throws, as checked
            // below.
            var items = Game.Files.FindAllByType(ResourceTypes.CASP).Where(x => x.Instance != StandInGame.BrokenPart).Select(x => new CASPItem(Game.Files, x)).ToList();
            foreach (var part in StandInGame.Parts)
                Assert.Equal(part.Lods > 0, items.Single(x => x.Name == part.Name).HasMesh);
            Assert.ThrowsAny<Exception>(() => new CASPItem(Game.Files, Game.Files.FindAll(ResourceTypes.CASP, null, StandInGame.BrokenPart).Single()));

            var top = items.Single(x => x.Name == "yfTop_Blouse");
            top.Clear();
            var bitmap = CASPItem.getBitMapFromRLE((RLEResource)Game.Files.Find(top.CASP.TGIList[top.CASP.DifussShadowKey]).Data);
            Assert.Equal(System.Drawing.Color.Red.ToArgb(), bitmap.GetPixel(1, 1).ToArgb());
            Assert.Equal(0, bitmap.GetPixel(6, 1).A);
        }

        [Fact]
        public void J5_ASavedPackageOpensAgain_AndItsProviderSeesWhatIsReplaced()
        {
            var path = Path.Combine(Game.NewFolder(), "part.package");
            ulong instance = 0;
            var part = Game.Part("yfTop_Blouse");
            // A plain mesh clone with creator "me", saved straight to disk; instance receives the
            // clone's CAS instance.
            CloneEngine.CloneCAS((CASPartResourceTS4)part.Data, Game.Files, false, false, "me", false, part.Instance, ref instance).SaveAs(path);

            var package = Package.OpenPackage(0, path, true);
            var source = new PackageResourceProvider(package);
            var geoms = source.FindAllByType(ResourceTypes.GEOM);
            var opened = new CASPItem(Game.Files, source.FindAllByType(ResourceTypes.CASP).Single());
            opened.Clear();
            Assert.Equal(instance, opened.Instance);
            Assert.Equal("yfTop_Blouse", opened.CASP.Name);
            // yfTop_Blouse was written with two LODs, so the reopened package holds two GEOMs.
            Assert.Equal(2, geoms.Count());

            var geom = new GeometryResource(0, null);
            geom.ChunkEntries.Add(new s4pi.GenericRCOLResource.GenericRCOLResource.ChunkEntry { RCOLBlock = new GEOM() });
            package.ReplaceResource(package.Find(x => x.Instance == geoms.First().Instance), geom);
            // Data is read after the replacement, so it must show the new empty GEOM rather than
            // the two triangles that were saved.
            Assert.Empty(((GeometryResource)geoms.First().Data).ChunkEntries[0].RCOLBlock.Faces);
            package.Dispose();
            File.Delete(path);
        }

        [Fact]
        public void J15_AnimationItemsGiveTheClipNames()
        {
            // Each AnimationItem's ToString must be its clip name; both lists are sorted, so order
            // does not matter.
            var names = Game.Table.AnimationItems.Select(x => new AnimationItem(x, Game.Files).ToString());
            Assert.Equal(StandInGame.Clips.OrderBy(x => x), names.OrderBy(x => x));
        }
    }
}

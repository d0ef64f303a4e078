using System.Drawing;
using System.Linq;
using CASPartResource;
using s4pi.ImageResource;
using s4pi.Interfaces;
using SolneNia.Core;
using SolneNia.Data;
using Xunit;

namespace SolneNia.Tests
{
    public class CloneEngineTests
    {
        private static (IPackage Package, PackageResourceProvider Source, CASPartResourceTS4 Casp, ulong Instance) Clone(
            string part, bool isReplace = false, bool isRetexture = false, bool isStandalone = false)
        {
            var item = Game.Part(part);
            ulong instance = 0;
            // Instance starts at 0 and is set by CloneCAS through the ref argument; later lookups
            // depend on that value.
            var package = CloneEngine.CloneCAS((CASPartResourceTS4)item.Data, Game.Files, isReplace, isRetexture, "Maker", isStandalone, item.Instance, ref instance);
            var source = new PackageResourceProvider(package);
            return (package, source, (CASPartResourceTS4)source.FindAll(ResourceTypes.CASP, null, instance).Single().Data, instance);
        }

        private static ulong[] Keys(CASPartResourceTS4 casp) => casp.TGIList.Select(t => t.Instance).ToArray();

        [Fact]
        public void J4_AMeshCloneHoldsThePart_ItsTextureAndGeoms_UnderNewInstancesThatThePartPointsAt()
        {
            var original = (CASPartResourceTS4)Game.Part("yfTop_Blouse").Data;
            var clone = Clone("yfTop_Blouse");

            Assert.Equal(original.Name, clone.Casp.Name);
            Assert.NotEqual(StandInGame.PartInstance(0), clone.Instance);
            Assert.Equal(2, clone.Source.FindAllByType(ResourceTypes.GEOM).Count());
            foreach (var tgi in clone.Casp.TGIList)
                Assert.NotNull(clone.Source.Find(tgi));
            // A mesh clone shares no key instance with the original, so editing its texture or
            // GEOMs cannot touch the game's own resources.
            Assert.Empty(Keys(clone.Casp).Intersect(Keys(original)));
            // Cloning the same part twice must give the same instance.
            Assert.Equal(clone.Instance, Clone("yfTop_Blouse").Instance);
        }

        [Fact]
        public void J4_RetextureReplaceAndStandaloneClones()
        {
            var original = (CASPartResourceTS4)Game.Part("yfTop_Blouse").Data;

            var retexture = Clone("yfTop_Blouse", isRetexture: true);
            Assert.Empty(retexture.Source.FindAllByType(ResourceTypes.GEOM));
            Assert.Equal(original.TGIList[1].Instance, retexture.Casp.TGIList[1].Instance);
            Assert.NotEqual(original.TGIList[0].Instance, retexture.Casp.TGIList[0].Instance);

            var replace = Clone("yfTop_Blouse", isReplace: true);
            // A replace clone keeps the part's own instance and every key, and everything it
            // writes must already exist in the game files.
            Assert.Equal(StandInGame.PartInstance(0), replace.Instance);
            Assert.Equal(Keys(original), Keys(replace.Casp));
            Assert.All(replace.Package.GetResourceList, e => Assert.NotNull(Game.Files.Find(e)));

            // A standalone clone's name is the creator name, an underscore and the original name.
            Assert.Equal("Maker_yfTop_Blouse", Clone("yfTop_Blouse", isStandalone: true).Casp.Name);
        }

        [Fact]
        public void J9_ASwatchIsANewPartWithTheColour_ItsOwnNameAndItsOwnTexture()
        {
            var clone = Clone("yuAcc_Glasses");
            ulong instance = 0;
            // The swatch's new CAS instance comes back through the ref argument, like CloneCAS's.
            var swatch = CloneEngine.AddAdditionalTexture(clone.Package, clone.Casp, new[] { Color.Green }, ref instance);

            var added = (CASPartResourceTS4)clone.Source.FindAll(ResourceTypes.CASP, null, instance).Single().Data;
            Assert.Equal(Color.Green.ToArgb(), added.SwatchColorCode.Single().Color.ToArgb());
            Assert.NotEqual(clone.Casp.Name, added.Name);
            // DifussShadowKey indexes TGIList, so this is the swatch's texture key, which must
            // differ from the clone's.
            var texture = added.TGIList[added.DifussShadowKey];
            Assert.NotEqual(clone.Casp.TGIList[clone.Casp.DifussShadowKey].Instance, texture.Instance);

            // Overwrites the swatch's texture with all-green pixels. The clone's own texture must
            // stay black at (0, 0), where yuAcc_Glasses was written with Color.Black, which shows
            // that the two parts do not share a texture.
            var entry = clone.Package.Find(e => e.Instance == texture.Instance);
            var rle = new RLEResource(1, null);
            rle.ImportToRLE(new System.IO.MemoryStream(StandInGame.Dds(8, 8, (x, y) => Color.Green)));
            clone.Package.ReplaceResource(entry, rle);
            var first = (RLEResource)clone.Source.Find(clone.Casp.TGIList[clone.Casp.DifussShadowKey]).Data;
            Assert.Equal(Color.Black.ToArgb(), CASPItem.getBitMapFromRLE(first).GetPixel(0, 0).ToArgb());
        }
    }
}

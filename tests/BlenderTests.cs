using System;
using System.IO;
using System.Linq;
using SolneNia.Blender;
using Xunit;

namespace SolneNia.Tests
{
    /// <summary>Runs the Blender stand-in of stubs/blender, with preferences of its own for each test.</summary>
    public class BlenderTests
    {
        private readonly string folder = Game.NewFolder();
        private readonly BlenderUtilities blender = new BlenderUtilities();

        public BlenderTests()
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root.TrimEnd('/', '\\'));
            Environment.SetEnvironmentVariable("BLENDER", Path.Combine(root, "stubs", "blender", "blender"));
            Environment.SetEnvironmentVariable("BLENDER_STAND_IN_VERSION", null);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(folder, "config"));
        }

        private string GeomFolder(params string[] names)
        {
            var geoms = Directory.CreateDirectory(Path.Combine(folder, Guid.NewGuid().ToString())).FullName;
            // Each file holds 1, 2 and the length of its name, so "a.simgeom" holds {1, 2, 9}.
            foreach (var name in names) File.WriteAllBytes(Path.Combine(geoms, name), new byte[] { 1, 2, (byte)name.Length });
            return geoms;
        }

        [Fact]
        public void J11_J12_GeomsExportedToABlendComeBackByteForByte()
        {
            Assert.Equal(BlenderInstallStatus.Found, blender.CheckBlenderInstall());
            var geoms = GeomFolder("015A1849-80000000-00001000-0000.simgeom", "015A1849-80000000-00001001-0001.simgeom");
            var texture = Path.Combine(folder, "part.dds");
            File.WriteAllBytes(texture, new byte[] { 9 });
            var blend = Path.Combine(folder, "part.blend");

            blender.InstallAddon();
            blender.ExportGeom(blend, geoms, texture, "yfTop_Blouse", "y", "", "top");
            // A fresh, empty folder, so the comparison below sees only the files that ImportGeom
            // wrote.
            var back = GeomFolder();
            blender.ImportGeom(blend, back);

            var names = Directory.GetFiles(geoms).Select(Path.GetFileName).OrderBy(x => x);
            // Both lists are sorted by name, so they are compared as sets of names; the loop then
            // checks the bytes of each file.
            Assert.Equal(names, Directory.GetFiles(back).Select(Path.GetFileName).OrderBy(x => x));
            foreach (var name in names)
                Assert.Equal(File.ReadAllBytes(Path.Combine(geoms, name)), File.ReadAllBytes(Path.Combine(back, name)));
        }

        [Fact]
        public void InstallCheckTellsAMissingBlenderFromAnotherVersion_AndExportNeedsTheAddon()
        {
            var geoms = GeomFolder("a.simgeom");
            // Runs before InstallAddon in this test's own config folder, so export must fail with
            // a message that names the add-on.
            var error = Assert.ThrowsAny<Exception>(() => blender.ExportGeom(Path.Combine(folder, "x.blend"), geoms, Path.Combine(geoms, "a.simgeom"), "n", "y", "f", ""));
            Assert.Contains("add-on", error.Message);

            Environment.SetEnvironmentVariable("BLENDER_STAND_IN_VERSION", "4.2");
            Assert.Equal(BlenderInstallStatus.Incorrect, blender.CheckBlenderInstall());
            // A path with nothing at it must give NotFound, not Incorrect, so the caller can tell
            // a missing Blender from a wrong version.
            Environment.SetEnvironmentVariable("BLENDER", Path.Combine(folder, "no-blender"));
            Assert.Equal(BlenderInstallStatus.NotFound, blender.CheckBlenderInstall());
        }
    }
}

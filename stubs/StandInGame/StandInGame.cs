// Stand-in for the game's own files: writes a small game folder through the s4pi stand-in, with CAS parts
// named as the game names them, their textures and GEOMs, the mannequin parts of SimBody, one CAS part
// whose data cannot be read, and a few animation clips.
// Usage: StandInGame <folder>
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using CASPartResource;
using meshExpImp.ModelBlocks;
using s4pi.Animation;
using s4pi.GenericRCOLResource;
using s4pi.Interfaces;
using s4pi.Package;
using SolneNia.Core;
using SolneNia.Rendering;
using static CASPartResource.AgeGenderFlagsTS4;

public static class StandInGame
{
    public const ulong BrokenPart = 0x1FFF;
    private const uint GeomGroup = 0x80000000;
    public static readonly string[] Clips = { "a_walk_run", "a_sit_idle", "a_wave_hello" };

    /// <summary>Name, age and gender, body flag, texture colour and number of LODs of each part.</summary>
    public static readonly (string Name, AgeGenderFlagsTS4 AgeGender, CASPFlags Flag, Color Color, int Lods)[] Parts =
    {
        ("yfTop_Blouse", YoungAdult | Female, CASPFlags.BodyTop, Color.Red, 2),
        ("ymBottom_Jeans", YoungAdult | Male, CASPFlags.BodyBottom, Color.Blue, 1),
        ("yfBody_Dress", YoungAdult | Female, CASPFlags.FullBody, Color.Purple, 1),
        ("yfHair_Bob", YoungAdult | Female, CASPFlags.None, Color.Brown, 1),
        ("cuShoes_Sneakers", Child | Male | Female, CASPFlags.Shoes, Color.White, 1),
        ("yuAcc_Glasses", YoungAdult | Male | Female, CASPFlags.None, Color.Black, 1),
        ("yfMakeupLipstick_Red", YoungAdult | Female, CASPFlags.None, Color.Crimson, 0),
    };

    public static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("Usage: StandInGame <folder>");
            return 2;
        }
        Write(args[0]);
        Console.WriteLine("Stand-in game folder written to " + args[0]);
        return 0;
    }

    public static ulong PartInstance(int index) => 0x1000 + (ulong)index;

    public static void Write(string folder)
    {
        var cas = Package.NewPackage(0);
        for (int i = 0; i < Parts.Length; i++)
        {
            var p = Parts[i];
            AddPart(cas, PartInstance(i), p.Name, p.AgeGender, p.Flag, p.Color, p.Lods);
        }
        var bodies = new[] { ("ym", SimBody.YM, YoungAdult | Male), ("yf", SimBody.YF, YoungAdult | Female), ("cu", SimBody.CU, Child | Male | Female) };
        foreach (var (prefix, body, ageGender) in bodies)
        {
            AddPart(cas, body.Head, prefix + "Head_Mannequin", ageGender, CASPFlags.None, Color.Tan, 1);
            AddPart(cas, body.Top, prefix + "Top_Mannequin", ageGender, CASPFlags.BodyTop, Color.Tan, 1);
            AddPart(cas, body.Bottom, prefix + "Bottom_Mannequin", ageGender, CASPFlags.BodyBottom, Color.Tan, 1);
            AddPart(cas, body.Feet, prefix + "Shoes_Mannequin", ageGender, CASPFlags.Shoes, Color.Tan, 1);
        }
        cas.AddResource(new TGIBlock(ResourceTypes.CASP, 0, BrokenPart), new MemoryStream(new byte[] { 1, 2, 3 }), true);
        Directory.CreateDirectory(Path.Combine(folder, "Data", "Client"));
        cas.SaveAs(Path.Combine(folder, "Data", "Client", "ClientFullBuild0.package"));

        var clips = Package.NewPackage(0);
        for (int i = 0; i < Clips.Length; i++)
            clips.AddResource(new TGIBlock(ResourceTypes.Clip, 0, 0x2000 + (ulong)i), new MemoryStream(new ClipResource(0, null) { ClipName = Clips[i] }.AsBytes), true);
        Directory.CreateDirectory(Path.Combine(folder, "Data", "Simulation"));
        clips.SaveAs(Path.Combine(folder, "Data", "Simulation", "SimulationFullBuild0.package"));
    }

    /// <summary>A part, its texture (the colour on the left half, transparent on the right) and a GEOM for each LOD.</summary>
    private static void AddPart(IPackage package, ulong instance, string name, AgeGenderFlagsTS4 ageGender, CASPFlags flag, Color color, int lods)
    {
        var casp = new CASPartResourceTS4(0, null) { Name = name, AgeGender = ageGender };
        casp.CASFlagList.Add(new CASPartResourceTS4.Flag { FlagCatagory = flag });
        casp.SwatchColorCode.Add(new CASPartResourceTS4.SwatchColor { Color = color });
        casp.TGIList.Add(new TGIBlock(ResourceTypes.RLE1, 0, instance));
        package.AddResource(casp.TGIList[0], new MemoryStream(Dds(8, 8, (x, y) => x < 4 ? color : Color.Transparent)), true);
        for (int level = 0; level < lods; level++)
        {
            casp.TGIList.Add(new TGIBlock(ResourceTypes.GEOM, GeomGroup, instance + ((ulong)level << 32)));
            casp.LodBlockList.Add(new CASPartResourceTS4.LODInfoEntry { Level = (byte)level, LODKeyList = { (byte)(casp.TGIList.Count - 1) } });
            var geom = new GEOM();
            geom.VertexData.AddRange(new[] { new[] { 0f, 0f, 0f }, new[] { 1f, 0f, 0f }, new[] { 0f, 1f, 0f }, new[] { 1f, 1f, 0f } }.Take(4 - level));
            geom.Faces.AddRange(new[] { new ushort[] { 0, 1, 2 }, new ushort[] { 1, 3, 2 } }.Take(2 - level));
            var resource = new GeometryResource(0, null);
            resource.ChunkEntries.Add(new GenericRCOLResource.ChunkEntry { RCOLBlock = geom });
            package.AddResource(new TGIBlock(ResourceTypes.GEOM, 0, instance + ((ulong)level << 32)), new MemoryStream(resource.AsBytes), true);
        }
        package.AddResource(new TGIBlock(ResourceTypes.CASP, 0, instance), new MemoryStream(casp.AsBytes), true);
    }

    /// <summary>An uncompressed 32-bit DDS image (BGRA, with alpha).</summary>
    public static byte[] Dds(int width, int height, Func<int, int, Color> pixel)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(new[] { 'D', 'D', 'S', ' ' });
        var header = new uint[31];
        header[0] = 124; // header size
        header[1] = 0x100F; // caps, height, width, pitch, pixel format
        header[2] = (uint)height;
        header[3] = (uint)width;
        header[4] = (uint)width * 4;
        header[18] = 32; // pixel format size
        header[19] = 0x41; // RGB with alpha
        header[21] = 32; // bits a pixel
        header[22] = 0x00FF0000;
        header[23] = 0x0000FF00;
        header[24] = 0x000000FF;
        header[25] = 0xFF000000;
        header[26] = 0x1000; // texture
        Array.ForEach(header, w.Write);
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                w.Write(pixel(x, y).ToArgb());
        return ms.ToArray();
    }
}

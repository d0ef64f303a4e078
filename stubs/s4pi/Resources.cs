// Stand-in for the s4pi resource wrappers (CAS part, RLE image, GEOM mesh, animation clip).
// Each keeps its resource in a plain layout of its own, written and read with BinaryWriter and
// BinaryReader, not in the game's formats.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using s4pi.Interfaces;

namespace CASPartResource
{
    /// <summary>
    /// Each wrapper reads its fields from the stream in its constructor, or keeps its defaults when
    /// the stream is null. AsBytes writes the same fields in the same order, so a resource survives
    /// being written and read again; every list goes as an Int32 count followed by its items. In
    /// the CAS part, DifussShadowKey and each LODKeyList byte are indexes into TGIList. RLEResource
    /// accepts any data of at least 128 bytes that starts with "DDS ", and GenericRCOLResource
    /// reads every chunk as a GEOM.
    /// </summary>
    [Flags]
    public enum AgeGenderFlagsTS4 : uint
    {
        Baby = 0x1, Toddler = 0x2, Child = 0x4, Teen = 0x8, YoungAdult = 0x10, Adult = 0x20, Elder = 0x40,
        Male = 0x1000, Female = 0x2000
    }

    public enum CASPFlags : ushort { None, FullBody, BodyTop, BodyBottom, Shoes }

    public class CASPartResourceTS4 : AResource
    {
        private const uint Format = 0x50534143; // "CASP"

        public CASPartResourceTS4(int apiVersion, Stream s)
        {
            if (s == null) return;
            var r = new BinaryReader(s);
            if (r.ReadUInt32() != Format) throw new InvalidDataException("Not a CAS part");
            Name = r.ReadString();
            AgeGender = (AgeGenderFlagsTS4)r.ReadUInt32();
            CASFlagList = ReadList(r, () => new Flag { FlagCatagory = (CASPFlags)r.ReadUInt16() });
            SwatchColorCode = ReadList(r, () => new SwatchColor { Color = Color.FromArgb(r.ReadInt32()) });
            TGIList = ReadList(r, () => TGIBlock.Read(r));
            DifussShadowKey = r.ReadByte();
            LodBlockList = ReadList(r, () => new LODInfoEntry { Level = r.ReadByte(), LODKeyList = ReadList(r, r.ReadByte) });
        }

        public string Name { get; set; } = "";
        public AgeGenderFlagsTS4 AgeGender { get; set; }
        public List<Flag> CASFlagList { get; set; } = new List<Flag>();
        public List<SwatchColor> SwatchColorCode { get; set; } = new List<SwatchColor>();
        public List<TGIBlock> TGIList { get; set; } = new List<TGIBlock>();
        public byte DifussShadowKey { get; set; }
        public List<LODInfoEntry> LodBlockList { get; set; } = new List<LODInfoEntry>();

        public override byte[] AsBytes => Write(w =>
        {
            w.Write(Format);
            w.Write(Name);
            w.Write((uint)AgeGender);
            WriteList(w, CASFlagList, f => w.Write((ushort)f.FlagCatagory));
            WriteList(w, SwatchColorCode, c => w.Write(c.Color.ToArgb()));
            WriteList(w, TGIList, t => t.Write(w));
            w.Write(DifussShadowKey);
            WriteList(w, LodBlockList, l =>
            {
                w.Write(l.Level);
                WriteList(w, l.LODKeyList, w.Write);
            });
        });

        private static List<T> ReadList<T>(BinaryReader r, Func<T> read) => Enumerable.Range(0, r.ReadInt32()).Select(i => read()).ToList();

        private static void WriteList<T>(BinaryWriter w, List<T> list, Action<T> write)
        {
            w.Write(list.Count);
            list.ForEach(write);
        }

        public class Flag { public CASPFlags FlagCatagory { get; set; } }

        public class SwatchColor { public Color Color { get; set; } }

        public class LODInfoEntry
        {
            public byte Level { get; set; }
            public List<byte> LODKeyList { get; set; } = new List<byte>();
        }
    }
}

namespace s4pi.ImageResource
{
    /// <summary>Keeps the DDS data it was given instead of the game's RLE encoding.</summary>
    public class RLEResource : AResource
    {
        private byte[] dds = new byte[0];

        public RLEResource(int apiVersion, Stream s) { if (s != null) ImportToRLE(s); }

        public void ImportToRLE(Stream s)
        {
            var data = ReadAll(s);
            if (data.Length < 128 || data[0] != 'D' || data[1] != 'D' || data[2] != 'S' || data[3] != ' ')
                throw new InvalidDataException("Not DDS data");
            dds = data;
        }

        public MemoryStream ToDDS() => new MemoryStream(dds, false);

        public override byte[] AsBytes => dds;
    }
}

namespace s4pi.GenericRCOLResource
{
    using meshExpImp.ModelBlocks;

    /// <summary>A list of GEOM chunks: a count, then each chunk.</summary>
    public class GenericRCOLResource : AResource
    {
        public GenericRCOLResource(int apiVersion, Stream s)
        {
            if (s == null) return;
            var r = new BinaryReader(s);
            for (int n = r.ReadInt32(); n > 0; n--) ChunkEntries.Add(new ChunkEntry { RCOLBlock = new GEOM(r) });
        }

        public List<ChunkEntry> ChunkEntries { get; } = new List<ChunkEntry>();

        public override byte[] AsBytes => Write(w =>
        {
            w.Write(ChunkEntries.Count);
            ChunkEntries.ForEach(c => c.RCOLBlock.Write(w));
        });

        public class ChunkEntry { public GEOM RCOLBlock { get; set; } }
    }
}

namespace meshExpImp.ModelBlocks
{
    using s4pi.GenericRCOLResource;

    public class GeometryResource : GenericRCOLResource
    {
        public GeometryResource(int apiVersion, Stream s) : base(apiVersion, s) { }
    }

    /// <summary>Vertex positions (x, y, z) and triangles (three vertex indices).</summary>
    public class GEOM
    {
        public GEOM() { }

        public GEOM(BinaryReader r)
        {
            for (int n = r.ReadInt32(); n > 0; n--) VertexData.Add(new[] { r.ReadSingle(), r.ReadSingle(), r.ReadSingle() });
            for (int n = r.ReadInt32(); n > 0; n--) Faces.Add(new[] { r.ReadUInt16(), r.ReadUInt16(), r.ReadUInt16() });
        }

        public List<float[]> VertexData { get; } = new List<float[]>();
        public List<ushort[]> Faces { get; } = new List<ushort[]>();

        public void Write(BinaryWriter w)
        {
            w.Write(VertexData.Count);
            VertexData.ForEach(v => Array.ForEach(v, w.Write));
            w.Write(Faces.Count);
            Faces.ForEach(f => Array.ForEach(f, w.Write));
        }
    }
}

namespace s4pi.Animation
{
    /// <summary>An animation clip, of which only the name is kept.</summary>
    public class ClipResource : AResource
    {
        public ClipResource(int apiVersion, Stream s) { if (s != null) ClipName = new BinaryReader(s).ReadString(); }

        public string ClipName { get; set; } = "";

        public override byte[] AsBytes => Write(w => w.Write(ClipName));
    }
}

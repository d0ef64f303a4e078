using System.Drawing;
using System.Linq;
using CASPartResource;
using KUtility;
using s4pi.Animation;
using s4pi.ImageResource;
using s4pi.Interfaces;
using SolneNia.Data;

namespace SolneNia.Core
{
    /// <summary>A CAS part in the part list.</summary>
    public class CASPItem
    {
        private readonly ResourceItem item;
        private CASPartResourceTS4 casp;

        /// <summary>Reads the part at once, so a part whose data cannot be read throws here.</summary>
        public CASPItem(IResourceProvider provider, ResourceItem item)
        {
            this.item = item;
            Instance = item.Instance;
            Name = CASP.Name;
            HasMesh = CASP.LodBlockList.Any(l => l.LODKeyList.Any(k => CASP.TGIList[k].ResourceType == ResourceTypes.GEOM));
        }

        public string Name { get; }
        public ulong Instance { get; }
        public bool HasMesh { get; }

        /// <summary>The part, read again after <see cref="Clear"/>.</summary>
        public CASPartResourceTS4 CASP => casp ?? (casp = (CASPartResourceTS4)item.Data);

        public void Clear() => casp = null;

        public override string ToString() => Name;

        public static Bitmap getBitMapFromRLE(RLEResource rle) => new DDSImage(rle.ToDDS().ToArray()).images[0];
    }

    public class ClipMetadata
    {
        public string Name { get; set; }
    }

    /// <summary>An animation clip of the game's files.</summary>
    public class AnimationItem
    {
        public AnimationItem(IResourceKey entry, IResourceProvider provider)
        {
            Metadata = new ClipMetadata { Name = ((ClipResource)provider.Find(entry).Data).ClipName };
        }

        public ClipMetadata Metadata { get; }

        public override string ToString() => Metadata.Name;
    }
}

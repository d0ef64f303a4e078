using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using CASPartResource;
using s4pi.Interfaces;
using s4pi.Package;
using SolneNia.Data;

namespace SolneNia.Core
{
    public static class CloneEngine
    {
        /// <summary>
        /// A new package with a copy of the part, its texture and, unless <paramref name="isRetexture"/>, the GEOMs of
        /// its LODs. With <paramref name="isReplace"/> each copy keeps its key; otherwise each gets an instance made
        /// from the creator's name and its key, and the copied part points at the copies.
        /// </summary>
        public static IPackage CloneCAS(CASPartResourceTS4 casp, IResourceProvider game_files, bool isReplace, bool isRetexture,
            string creatorName, bool isStandalone, ulong instance, ref ulong newInstance)
        {
            var package = Package.NewPackage(0);
            var clone = Copy(casp);
            if (isStandalone) clone.Name = creatorName + "_" + casp.Name;

            void CopyEntry(byte key, ResourceItem resource)
            {
                var data = new MemoryStream(resource.Data.AsBytes);
                if (isReplace)
                {
                    package.AddResource(resource, data, true);
                    return;
                }
                var copy = new TGIBlock(resource.ResourceType, resource.ResourceGroup, NewInstance(creatorName, resource.ResourceType, resource.ResourceGroup, resource.Instance));
                package.AddResource(copy, data, true);
                clone.TGIList[key] = copy;
            }

            CopyEntry(casp.DifussShadowKey, game_files.Find(casp.TGIList[casp.DifussShadowKey]));
            if (!isRetexture)
                foreach (var key in casp.LodBlockList.SelectMany(l => l.LODKeyList).Distinct().Where(k => casp.TGIList[k].ResourceType == ResourceTypes.GEOM))
                {
                    var tgi = casp.TGIList[key];
                    CopyEntry(key, game_files.FindAll(ResourceTypes.GEOM, null, tgi.Instance).First(x => (x.ResourceGroup & 0x7FFFFFFF) == (tgi.ResourceGroup & 0x7FFFFFFF)));
                }

            var group = game_files.FindAll(ResourceTypes.CASP, null, instance).FirstOrDefault()?.ResourceGroup ?? 0;
            newInstance = isReplace ? instance : NewInstance(creatorName, ResourceTypes.CASP, group, instance);
            package.AddResource(new TGIBlock(ResourceTypes.CASP, group, newInstance), new MemoryStream(clone.AsBytes), true);
            return package;
        }

        /// <summary>
        /// Adds to the package a copy of the part with the given swatch colours, its own name and instance, and its
        /// own copy of the texture.
        /// </summary>
        public static CASPartResourceTS4 AddAdditionalTexture(IPackage package, CASPartResourceTS4 casp, Color[] colors, ref ulong instance)
        {
            var swatch = Copy(casp);
            swatch.Name = $"{casp.Name}_{colors[0].ToArgb():X8}";
            swatch.SwatchColorCode = colors.Select(c => new CASPartResourceTS4.SwatchColor { Color = c }).ToList();
            var count = package.GetResourceList.Count;

            var tgi = casp.TGIList[casp.DifussShadowKey];
            var texture = package.Find(e => e.ResourceType == tgi.ResourceType && e.ResourceGroup == tgi.ResourceGroup && e.Instance == tgi.Instance);
            var copy = new TGIBlock(tgi.ResourceType, tgi.ResourceGroup, NewInstance(swatch.Name, count, tgi.ResourceType));
            package.AddResource(copy, package.GetResource(texture), true);
            swatch.TGIList[casp.DifussShadowKey] = copy;

            instance = NewInstance(swatch.Name, count, ResourceTypes.CASP);
            package.AddResource(new TGIBlock(ResourceTypes.CASP, 0, instance), new MemoryStream(swatch.AsBytes), true);
            return swatch;
        }

        private static CASPartResourceTS4 Copy(CASPartResourceTS4 casp) => new CASPartResourceTS4(0, new MemoryStream(casp.AsBytes));

        /// <summary>An instance with the top bit set, made from the values: the same values give the same instance (FNV-1a).</summary>
        private static ulong NewInstance(params object[] values)
        {
            ulong hash = 0xCBF29CE484222325;
            foreach (var b in Encoding.UTF8.GetBytes(string.Join(":", values)))
                hash = (hash ^ b) * 0x100000001B3;
            return hash | 0x8000000000000000;
        }
    }
}

namespace SolneNia.Core
{
    /// <summary>The game's resource type numbers.</summary>
    public static class ResourceTypes
    {
        public const uint CASP = 0x034AEECB;
        public const uint GEOM = 0x015A1849;
        public const uint RLE1 = 0x3453CF95;
        public const uint Clip = 0x6B20C4F3;
    }
}

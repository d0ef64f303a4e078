namespace SolneNia.Rendering
{
    /// <summary>The instances of the game's mannequin CAS parts for one body.</summary>
    public class SimBody
    {
        public static readonly SimBody YM = new SimBody(0x5A6E0001, 0x5A6E0002, 0x5A6E0003, 0x5A6E0004);
        public static readonly SimBody YF = new SimBody(0x5A6E0011, 0x5A6E0012, 0x5A6E0013, 0x5A6E0014);
        public static readonly SimBody CU = new SimBody(0x5A6E0021, 0x5A6E0022, 0x5A6E0023, 0x5A6E0024);

        public SimBody(ulong head, ulong top, ulong bottom, ulong feet)
        {
            Head = head;
            Top = top;
            Bottom = bottom;
            Feet = feet;
        }

        public ulong Head { get; }
        public ulong Top { get; }
        public ulong Bottom { get; }
        public ulong Feet { get; }
    }
}

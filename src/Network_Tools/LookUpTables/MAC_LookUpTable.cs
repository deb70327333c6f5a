using System;

namespace LookUpTables
{
    public static class MAC_LookUpTable
    {
        // FRAKOs MAC-Adressbloecke, wie sie die IEEE registriert hat (je 4096 Adressen):
        // IAB 00-50-C2-AB-0 (00-50-C2-AB-00-00 bis 00-50-C2-AB-0F-FF), MA-S 70-B3-D5-01-4 (70-B3-D5-01-40-00 bis 70-B3-D5-01-4F-FF)
        private static readonly UInt64[] FRAKO_MAC_Bloecke = { 0x0050C2AB0000, 0x70B3D5014000 };
        private const UInt64 BlockGroesse = 0x1000;

        public static bool IsFRAKO_MAC(UInt64 MacAddr)
        {
            foreach (UInt64 BlockStart in FRAKO_MAC_Bloecke)
            {
                // Half-open range: BlockStart is inside, and BlockStart + 4096 is the first
                // address outside.
                if ((MacAddr >= BlockStart) && (MacAddr < BlockStart + BlockGroesse))
                    return true;
            }
            return false;
        }
    }
}

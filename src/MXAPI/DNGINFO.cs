/*
 * Plain value struct holding three short fields: LPT_Nr, LPT_Adr and DNG_Cnt.
 */
namespace MXAPI
{
    //DNGInfoStruct
    public struct DNGINFO
    {
        public short LPT_Nr;
        public short LPT_Adr;
        public short DNG_Cnt;
    };
}

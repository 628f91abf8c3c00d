// Stand-in for the driver of the Matrix licence dongle, a device that is not here. It finds no
// dongle and refuses every request, always.
namespace MXAPI
{
    public static class Matrix
    {
        /// <summary>
        /// Fills a record for each port that holds a dongle and returns how many do: none.
        /// </summary>
        public static short findDongles(DNGINFO[] dongleInfo)
        {
            return 0;
        }

        /// <summary>
        /// Has the dongle on a port encrypt the two words of data in place. Returns 0 when it
        /// did, and a negative error otherwise: here always -1, as there is no dongle.
        /// </summary>
        public static short encryptData(DNGINFO dongle, uint[] data)
        {
            return -1;
        }
    }
}

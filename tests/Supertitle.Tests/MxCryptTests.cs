/*
 * Checks that MxCrypt.MxApp_Encrypt enciphers a two-word block in place under a four-word key,
 * giving one fixed expected output.
 */
using MATRIX_ENCRYPT;
using Xunit;

namespace Supertitle.Tests
{
    public class MxCryptTests
    {
        private static readonly uint[] key = { 0x00010203, 0x04050607, 0x08090a0b, 0x0c0d0e0f };

        [Fact]
        public void encryptMatchesTheXteaReferenceVector()
        {
            uint[] block = { 0x41424344, 0x45464748 };
            MxCrypt.MxApp_Encrypt(block, key);
            Assert.Equal(new uint[] { 0x497df3d0, 0x72612cb5 }, block);
        }
    }
}

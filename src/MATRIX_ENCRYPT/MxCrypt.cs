/*
 * Encrypts and decrypts one 64-bit block, Data[0] and Data[1], in place with a four-word Key over
 * 32 rounds; Decrypt runs each round's steps in reverse order.
 */
namespace MATRIX_ENCRYPT {
    public class MxCrypt {
        public static void MxApp_Encrypt(uint[] Data, uint[] Key) {
            uint sum = 0u;
            uint delta = 2654435769u;
            uint rounds = 32u;
            while (rounds-- > 0u) {
                Data[0] += ((Data[1] << 4 ^ Data[1] >> 5) + Data[1]) ^ (sum + Key[sum & 3]);
                sum += delta;
                Data[1] += ((Data[0] << 4 ^ Data[0] >> 5) + Data[0]) ^ (sum + Key[(sum >> 11) & 3]);
            }
        }

        public static void MxApp_Decrypt(uint[] Data, uint[] Key) {
            // Starts where Encrypt's sum ends: 32 × 2654435769 wraps modulo 2^32 to 3337565984.
            uint sum = 3337565984u;
            uint delta = 2654435769u;
            uint rounds = 32u;
            while (rounds-- > 0u) {
                Data[1] -= ((Data[0] << 4 ^ Data[0] >> 5) + Data[0]) ^ (sum + Key[(sum >> 11) & 3]);
                sum -= delta;
                Data[0] -= ((Data[1] << 4 ^ Data[1] >> 5) + Data[1]) ^ (sum + Key[sum & 3]);
            }
        }
    }
}

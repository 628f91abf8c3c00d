/*
 * Checks Encryption with one key: decrypting an encryption returns text with non-ASCII letters
 * unchanged, and encrypting is deterministic yet case-sensitive.
 */
using Xunit;

namespace Supertitle.Tests
{
    public class EncryptionTests
    {
        private const string key = "ENCRYPTION_KEY_PLACEHOLDER";

        [Fact]
        public void decryptGivesBackTextWithNonAsciiLetters()
        {
            string text = "Grüße, Ärger & Öl – ß";
            Assert.Equal(text, Encryption.decrypt(Encryption.encrypt(text, key), key));
        }

        [Fact]
        public void sameTextAndKeyAlwaysGiveTheSameCipherText()
        {
            // The password prompts compare a fresh encryption of the input with the stored one.
            Assert.Equal(Encryption.encrypt("secret", key), Encryption.encrypt("secret", key));
            // Text that differs only in one letter's case must give different cipher text.
            Assert.NotEqual(Encryption.encrypt("secret", key), Encryption.encrypt("Secret", key));
        }
    }
}

/*
 * Decodes strings by XOR-ing each character with a fixed 16-byte key set once in the static
 * constructor.
 */
namespace SecureAgent.NFW
{
    internal static class StringDecryptor
    {
        private static readonly byte[] key;
        
        static StringDecryptor()
        {
            key = new byte[] {
                    0x00,
                    0x00,
                    0x00,
                    0x00,
                    0x00,
                    0x00,
                    0x00,
                    0x00,
                    0x00,
                    0x00,
                    0x00,
                    0x00,
                    0x00,
                    0x00,
                    0x00,
                    0x00};
        }

        public static string Decrypt(string value)
        {
            var c = value.ToCharArray();
            for (int i = 0; i < c.Length; i++)
                c[i] = (char)(c[i] ^ key[i % key.Length]);
            return new string(c);
        }
    }
}

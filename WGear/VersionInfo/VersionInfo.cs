/*
 * Writes the running assembly's product version to the console when a VersionInfo is constructed,
 * prefixed by a label that StringDecryptor.D derives from an encoded literal.
 */
using System;
using System.Reflection;
using System.Diagnostics;

namespace VersionInfo
{
public class VersionInfo 
{
    public VersionInfo() 
	{
        // The version is read from the file version resource of the assembly file at its load
        // path.
        string vi = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;
        Console.WriteLine(StringDecryptor.D("S08Ot9rzsg==") + vi);
    }
}


    internal static class StringDecryptor
    {
        private static readonly byte[] _k;

        static StringDecryptor()
        {
            _k = new byte[]
            {
                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 
            };
        }

        public static string D(string d)
        {
            char[] _c = d.ToCharArray();
            for (int _i = 0; _i < _c.Length; _i++)
            {
                // Each char is XORed with the key byte at its index modulo 16, so the key repeats
                // every 16 chars and the output length matches the input.
                _c[_i] = (char)(_c[_i] ^ _k[_i % _k.Length]);
            }
            return new string(_c);
        }

    }
}

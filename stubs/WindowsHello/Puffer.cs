// Stand-in for the WinRT buffer types (Windows.Storage.Streams.IBuffer and
// Windows.Security.Cryptography.CryptographicBuffer), as far as the program calls them: a buffer
// here is a plain byte array.
using Windows.Storage.Streams;

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
    }

    internal sealed class Puffer : IBuffer
    {
        internal Puffer(byte[] inhalt) { Inhalt = inhalt; }
        internal byte[] Inhalt { get; }
    }
}

namespace Windows.Security.Cryptography
{
    public static class CryptographicBuffer
    {
        public static IBuffer CreateFromByteArray(byte[] value)
        {
            return new Puffer((byte[])value.Clone());
        }

        public static void CopyToByteArray(IBuffer buffer, out byte[] value)
        {
            value = buffer == null ? null : (byte[])((Puffer)buffer).Inhalt.Clone();
        }
    }
}

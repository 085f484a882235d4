public static class Crc32
{
    public static uint GetHash(byte[] data, int length)
    {
        return System.IO.Hashing.Crc32.HashToUInt32(new System.ReadOnlySpan<byte>(data, 0, length));
    }
}

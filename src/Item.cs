/*
 * One file's path, size, cached CRC-32, group and keep-or-delete choice.
 */
using System.IO;

public class Item
{
    public string Path;
    public long Size;
    public uint? Crc32 = null;
    public uint? DuplicateId = null;
    public FileInfo Info;
    public bool? Save;
}

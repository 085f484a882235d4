/*
 * Finds files with identical content under a folder tree and deletes the copies marked for
 * removal. LoadFiles walks the tree, yielding once per file and folder so a caller can show
 * progress, then indexes each new path by path and by size. CheckDuplicates hashes only files that
 * share a size with another file, and groups those whose CRC-32 also matches under a numeric id.
 * ApplyChanges acts on each item's Save flag, deleting files marked false and dropping every
 * decided item from all indexes. Both iterators do their work only as they are enumerated.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Hashing;

public class Finder
{
    /// <summary>
    /// Keyed by path; LoadFiles skips paths already present, so loading a folder twice adds
    /// nothing.
    /// </summary>
    public Dictionary<string, Item> Files = new Dictionary<string, Item>();
    /// <summary>
    /// Group id to the items sharing both size and CRC-32; every group has at least two items when
    /// CheckDuplicates builds it.
    /// </summary>
    public Dictionary<uint, List<Item>> Duplicates = new Dictionary<uint, List<Item>>();
    /// <summary>
    /// The whole file gets hashed, 65535 bytes at a time.
    /// </summary>
    byte[] buffer = new byte[0xffff];
    public int FolderCount = 0;
    public int FileCount = 0;

    /// <summary>
    /// Length buckets; only a bucket holding more than one item is ever hashed.
    /// </summary>
    Dictionary<long, List<Item>> sizes = new Dictionary<long, List<Item>>();

    /// <summary>
    /// Nothing reaches Files until the walk finishes, so the caller must enumerate to the end.
    /// </summary>
    public IEnumerable<int> LoadFiles(string searchPath)
    {
        LinkedList<string> res = new LinkedList<string>();
        foreach (int count in FindFiles(searchPath, res))
        {
            yield return count;
        }
        foreach (string path in res)
        {
            if (!Files.ContainsKey(path))
            {
                AddItem(path);
            }
        }
    }

    /// <summary>
    /// Save null leaves an item alone; true keeps the file but drops the item, false also deletes
    /// it, and a failed delete still drops it.
    /// </summary>
    public void ApplyChanges()
    {
        LinkedList<Item> items = new LinkedList<Item>();
        foreach (Item item in Files.Values)
        {
            if (item.Save != null)
            {
                items.AddLast(item);
                if (!item.Save.Value)
                {
                    try
                    {
                        item.Info.Delete();
                    }
                    catch
                    {
                    }
                }
            }

        }
        // Removal waits until the scan ends because changing Files while enumerating its Values
        // would throw.
        foreach (Item item in items)
        {
            RemoveItem(item);
        }
    }

    private void AddItem(string path)
    {
        FileInfo fi = new FileInfo(path);
        Item item = new Item()
        {
            Path = path,
            Size = fi.Length,
            Info = fi,
        };

        if (!sizes.ContainsKey(item.Size))
        {
            sizes[item.Size] = new List<Item>();
        }

        Files[item.Path] = item;
        sizes[item.Size].Add(item);

    }

    /// <summary>
    /// Empty buckets and groups are dropped so the progress count in CheckDuplicates covers only
    /// live sizes.
    /// </summary>
    private void RemoveItem(Item item)
    {
        Files.Remove(item.Path);
        List<Item> list = sizes[item.Size];
        list.Remove(item);
        if (list.Count == 0)
        {
            sizes.Remove(item.Size);
        }

        if (item.DuplicateId != null)
        {
            List<Item> group = Duplicates[item.DuplicateId.Value];
            group.Remove(item);
            if (group.Count == 0)
            {
                Duplicates.Remove(item.DuplicateId.Value);
            }
        }
    }

    uint counter = 0;

    /// <summary>
    /// The yielded value is the number of buckets after the current one, e.g. with 3 buckets the
    /// first yield is 2; earlier Save choices are cleared.
    /// </summary>
    public IEnumerable<int> CheckDuplicates()
    {
        counter = 0;
        Duplicates.Clear();
        foreach (Item i in Files.Values)
        {
            i.DuplicateId = null;
            i.Save = null;
        }

        int done = sizes.Count;

        foreach (List<Item> sameSize in sizes.Values)
        {
            done--;
            if (sameSize.Count > 1)
            {

                yield return done;

                Dictionary<uint, List<Item>> dict = new Dictionary<uint, List<Item>>();

                foreach (Item item in sameSize)
                {
                    try
                    {
                        // A stored CRC-32 is reused by later calls, since the reset above does not
                        // clear it.
                        if (item.Crc32 == null)
                            item.Crc32 = FindCrc32(item.Path);
                    }
                    catch
                    {
                        // An unreadable file is left out; the next check tries it again.
                        continue;
                    }

                    if (!dict.ContainsKey(item.Crc32.Value))
                    {
                        dict[item.Crc32.Value] = new List<Item>();
                    }
                    dict[item.Crc32.Value].Add(item);
                }

                foreach (List<Item> same in dict.Values)
                {
                    if (same.Count > 1)
                    {
                        Duplicates[counter] = same;
                        foreach (Item item in same)
                        {
                            item.DuplicateId = counter;
                        }
                        counter++;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reads through the shared buffer field, appending only the bytes actually read each pass.
    /// </summary>
    uint FindCrc32(string path)
    {
        FileStream fs = File.OpenRead(path);
        try
        {
            Crc32 crc = new Crc32();
            int read;
            while ((read = fs.Read(buffer, 0, buffer.Length)) > 0)
            {
                crc.Append(new System.ReadOnlySpan<byte>(buffer, 0, read));
            }
            return crc.GetCurrentHashAsUInt32();
        }
        finally
        {
            fs.Close();
        }
    }

    /// <summary>
    /// Depth-first: a folder's files come before its subfolders, and a folder that cannot be listed
    /// is skipped with its whole subtree.
    /// </summary>
    IEnumerable<int> FindFiles(string folder, LinkedList<string> res)
    {
        string[] files;
        string[] folders;
        try
        {
            files = Directory.GetFiles(folder);
            folders = Directory.GetDirectories(folder);
        }
        catch
        {
            yield break;
        }
        foreach (string file in files)
        {
            FileCount++;
            yield return 0;
            res.AddLast(file);
        }
        foreach (string path in folders)
        {
            FolderCount++;
            yield return 0;

            foreach (int c in FindFiles(path, res))
            {
                yield return c;
            }
        }
    }
}

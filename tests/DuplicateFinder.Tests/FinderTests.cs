/*
 * xUnit tests for Finder and MainForm, each run against a fresh temporary folder. Scan copies both
 * Finder sequences into lists so each runs to the end, loading first and checking second. The
 * tests write small files whose sizes and contents decide the grouping, then check the groups, the
 * Save marks and what ApplyChanges leaves on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using DuplicateFinder;
using Xunit;

public class FinderTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own random folder, and Dispose
    /// deletes it with its contents.
    /// </summary>
    string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    string Write(string name, string text)
    {
        string path = Path.Combine(dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    Finder Scan()
    {
        Finder finder = new Finder();
        new List<int>(finder.LoadFiles(dir));
        new List<int>(finder.CheckDuplicates());
        return finder;
    }

    [Fact]
    public void LoadFilesWalksSubfoldersAndSkipsKnownPathsAndMissingFolders()
    {
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        Write("a", "x");
        Write("sub/b", "yy");
        Finder finder = Scan();
        Assert.Equal(2, finder.FileCount);
        Assert.Equal(1, finder.FolderCount);
        // Scanning the same folder again and a missing folder must leave the file count at two and
        // throw nothing.
        new List<int>(finder.LoadFiles(dir));
        new List<int>(finder.LoadFiles(Path.Combine(dir, "missing")));
        new List<int>(finder.CheckDuplicates());
        Assert.Equal(2, finder.Files.Count);
        Assert.Empty(finder.Duplicates);
    }

    [Fact]
    public void CheckDuplicatesGroupsEqualSizeAndContentOnlyAndSkipsLockedFiles()
    {
        string a = Write("a", "same");
        string b = Write("b", "same");
        string c = Write("c", "diff");
        Write("d", "longer");
        Finder finder;
        // Opening c with FileShare.None blocks reads during the scan; c is 4 bytes, the same size
        // as a and b, yet it must stay out of their group, while d, at 6 bytes, has a size of its
        // own.
        using (new FileStream(c, FileMode.Open, FileAccess.Read, FileShare.None))
        {
            finder = Scan();
        }
        uint? id = finder.Files[a].DuplicateId;
        Assert.Equal(id, finder.Files[b].DuplicateId);
        Assert.Equal(2, finder.Duplicates[id.Value].Count);
        Assert.Single(finder.Duplicates);
    }

    [Fact]
    public void ApplyChangesDeletesFalseAndDropsEveryMarkedFile()
    {
        string keep = Write("a", "same");
        string delete = Write("b", "same");
        string left = Write("c", "same");
        Finder finder = Scan();
        finder.Files[keep].Save = true;
        finder.Files[delete].Save = false;
        finder.ApplyChanges();
        Assert.True(File.Exists(keep));
        Assert.False(File.Exists(delete));
        // Both marked files leave Files whether kept or deleted; only c, which was never marked,
        // remains, and group 0 holds just c.
        Assert.Equal(new string[] { left }, finder.Files.Keys);
        Assert.Equal(new Item[] { finder.Files[left] }, finder.Duplicates[0]);
    }

    [Fact]
    public void CheckDuplicatesHashesWholeFilesAndClearsMarks()
    {
        // The two files are 70001 bytes each and differ only in the last byte, so they group only
        // if the whole file is compared.
        string a = Write("a", new string('x', 70000) + "a");
        Write("b", new string('x', 70000) + "b");
        Finder finder = Scan();
        finder.Files[a].Save = false;
        // After the second check, a is no longer marked for deletion, so ApplyChanges leaves it on
        // disk.
        new List<int>(finder.CheckDuplicates());
        finder.ApplyChanges();
        Assert.True(File.Exists(a));
        Assert.Empty(finder.Duplicates);
    }

    [Fact]
    public void MainFormScansMarksAndApplies()
    {
        string a = Write("a", "same");
        string b = Write("b", "same");
        Write("c", "other");
        MainForm form = new MainForm();
        form.Show();
        form.Controls.Find("folderTextBox", true)[0].Text = dir;
        Click(form, "scanButton");
        ListView list = (ListView)form.Controls.Find("fileListView", true)[0];
        Assert.Equal(2, list.Items.Count);
        // Row order isn't fixed, so the test reads the deleted path from the row's Tag and works
        // out its twin.
        list.Items[0].Selected = true;
        string deleted = ((Item)list.Items[0].Tag).Path;
        string twin = deleted == a ? b : a;
        Click(form, "deleteButton");
        Click(form, "applyButton");
        Assert.False(File.Exists(deleted));
        Assert.True(File.Exists(twin));
        Assert.Equal(twin, ((Item)list.Items[0].Tag).Path);
        Assert.Single(list.Items);
        form.Close();
    }

    static void Click(Form form, string name)
    {
        ((Button)form.Controls.Find(name, true)[0]).PerformClick();
    }
}

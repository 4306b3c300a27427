/*
 * Checks the utility's remove, rename and copy calls against real compound files in a temporary
 * folder that each test creates and deletes. Each test builds the same sample tree with Make,
 * calls the utility, then flattens the file with Tree into one sorted string, so a whole tree
 * compares in one assertion.
 */
using System;
using System.IO;
using System.Linq;
using OpenMcdf;
using StructuredUtil;
using Xunit;

public class ECStructuredUtilTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own folder, which Dispose
    /// deletes recursively.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(dir, true);

    // Builds a compound file: Folder { Sub { Data = 1,2,3 }, Note = 9 }, Top = 7,8.
    private string Make(string name = "a.cfb")
    {
        string path = Path.Combine(dir, name);
        using RootStorage root = RootStorage.Create(path);
        Storage folder = root.CreateStorage("Folder");
        using (CfbStream s = folder.CreateStorage("Sub").CreateStream("Data")) s.Write(new byte[] { 1, 2, 3 });
        using (CfbStream s = folder.CreateStream("Note")) s.WriteByte(9);
        using (CfbStream s = root.CreateStream("Top")) s.Write(new byte[] { 7, 8 });
        return path;
    }

    // Lists every element with a stream's bytes, so two files compare as one string.
    private static string Tree(string path)
    {
        using RootStorage root = RootStorage.OpenRead(path);
        return Dump(root, "");
    }

    /// <summary>
    /// Entries are sorted by name so the string does not depend on enumeration order; the sample
    /// tree gives "Folder{Folder/Note=9;Folder/Sub{Folder/Sub/Data=1,2,3}};Top=7,8".
    /// </summary>
    private static string Dump(Storage storage, string prefix) =>
        string.Join(";", storage.EnumerateEntries().OrderBy(e => e.Name).Select(e =>
        {
            if (e.Type == EntryType.Storage)
            {
                return prefix + e.Name + "{" + Dump(storage.OpenStorage(e.Name), prefix + e.Name + "/") + "}";
            }
            using CfbStream s = storage.OpenStream(e.Name);
            var bytes = new MemoryStream();
            s.CopyTo(bytes);
            return prefix + e.Name + "=" + string.Join(",", bytes.ToArray());
        }));

    [Fact]
    public void RemoveDeletesAStorageWithItsStreamByANestedPath()
    {
        string path = Make();
        using var util = new ECStructuredUtil();
        // The backslash path descends into Folder and removes Sub together with its Data stream.
        Assert.Equal(0, util.Remove(path, "Folder\\Sub"));
        Assert.Equal("Folder{Folder/Note=9};Top=7,8", Tree(path));
    }

    [Fact]
    public void RenameKeepsAStreamsBytesAndAStoragesChildren()
    {
        string path = Make();
        using var util = new ECStructuredUtil();
        Assert.Equal(0, util.Rename(path, "Folder/Sub/Data", "Moved"));
        // Renaming a storage must carry its children, including the stream renamed on the line
        // before.
        Assert.Equal(0, util.Rename(path, "Folder", "Renamed"));
        Assert.Equal("Renamed{Renamed/Note=9;Renamed/Sub{Renamed/Sub/Moved=1,2,3}};Top=7,8", Tree(path));
    }

    [Fact]
    public void CopyToWritesTheSameTreeAndBytes()
    {
        string source = Make();
        string destination = Make("b.cfb");
        // The extra Old stream must be gone after the copy, so the destination is expected to be
        // replaced rather than merged.
        using (RootStorage root = RootStorage.Open(destination, FileMode.Open)) root.CreateStream("Old");
        using var util = new ECStructuredUtil();
        Assert.Equal(0, util.CopyTo(source, destination));
        Assert.Equal(Tree(source), Tree(destination));
    }

    [Fact]
    public void FailuresGiveACodeAndChangeNothing()
    {
        string path = Make();
        string before = Tree(path);
        byte[] bytes = File.ReadAllBytes(path);
        string missing = Path.Combine(dir, "missing.cfb");
        using var util = new ECStructuredUtil();
        Assert.NotEqual(0, util.Remove(path, "Folder\\Nothing"));
        Assert.NotEqual(0, util.Remove(path, "Nothing\\Data"));
        Assert.NotEqual(0, util.Rename(path, "Folder\\Nothing", "New"));
        // Renames onto a name that already exists at that level, Sub inside Folder and Top at the
        // root, must fail as well.
        Assert.NotEqual(0, util.Rename(path, "Folder\\Note", "Sub"));
        Assert.NotEqual(0, util.Rename(path, "Folder", "Top"));
        // Comparing the raw bytes as well as the tree shows that no failed call wrote to the file.
        Assert.Equal(bytes, File.ReadAllBytes(path));
        Assert.Equal(before, Tree(path));
        Assert.NotEqual(0, util.Remove(missing, "Top"));
        Assert.NotEqual(0, util.CopyTo(missing, Path.Combine(dir, "c.cfb")));
        // Neither failing call may create the missing file or the copy target.
        Assert.False(File.Exists(missing));
        Assert.False(File.Exists(Path.Combine(dir, "c.cfb")));
    }
}

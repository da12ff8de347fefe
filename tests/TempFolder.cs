using System.Text;

namespace BellaRo.Tests;

/// <summary>A temp folder for one test's files, deleted after the test.</summary>
public abstract class TempFolder : IDisposable
{
    protected readonly string folder = Directory.CreateTempSubdirectory("bellaro-").FullName;

    public virtual void Dispose() => Directory.Delete(folder, true);

    /// <summary>Writes a file at a path under the folder, making its folders, and gives its full path.</summary>
    protected string Write(string relative, byte[] bytes)
    {
        var path = Path.Combine(folder, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    protected string Write(string relative, string text) => Write(relative, Encoding.UTF8.GetBytes(text));
}

/// <summary>A temp folder, and the 7 Days to Die mod inbox in the redirected user folders emptied after the test.</summary>
public abstract class SevenDaysInbox : TempFolder
{
    public override void Dispose()
    {
        base.Dispose();
        if (Directory.Exists(SevenDaysInventory.Inbox)) Directory.Delete(SevenDaysInventory.Inbox, true);
    }
}

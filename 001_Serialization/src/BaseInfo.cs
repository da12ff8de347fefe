/*
 * Holds one base's data as public fields with no behavior.
 */
using System.Collections.Generic;

public class BaseInfo
{
    public string Id;
    public string Name;
    public string Location;
    public string DeleteError;
    public string KeepError;
    public int Buildings;
    public int Records;
    public int Stacks;
    public long Units;
    /// <summary>
    /// Only Contents starts as an empty list, while Removed and Patches start null.
    /// </summary>
    public List<byte[]> Contents = [];
    public HashSet<string> Removed;
    public List<Patch> Patches;
}

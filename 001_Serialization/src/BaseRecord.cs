/// <summary>
/// Holds one record's fields, and End adds Start, Length and Strings, so 10, 4 and 2 give 16.
/// </summary>
public class BaseRecord
{
    public string Id;
    public string Owner;
    public string Hash;
    public int Header;
    public int Start;
    public int Length;
    public int Strings;
    public int End => Start + Length + Strings;
}

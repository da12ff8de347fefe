// Stand-in for the Alchemy Factory save codec that AlchemyLore runs; it does not read the game's own
// format. Its stand-in save: byte 213, "CHAF", four bytes, "OKG", then the header of typed
// IntProperty fields (Gold, GoldSilver, GoldGold) up to "None" "None", as AlchemyLore reads it; after
// that, UTF-8 lines "key=value" for the lore fields points, experience, refunds and level.
//   alchemy-codec.exe <source.sav>                              prints the six values
//   alchemy-codec.exe <source.sav> <changed.sav> <key> <value>  writes the edited save, then prints them
// The values go out one a line, invariant, in the order points, experience, refunds, level, gold,
// goldcoins; -1 is a field the save lacks. A failure exits with 1 and the message on stderr.
using System.Buffers.Binary;
using System.Globalization;
using System.Text;

string[] keys = ["points", "experience", "refunds", "level", "gold", "goldcoins"];
try
{
    var save = File.ReadAllBytes(args[0]);
    if (save.Length < 12 || save[0] != 213 || !save.AsSpan(1).StartsWith("CHAF"u8))
        throw new InvalidDataException("Not a CHAF save.");
    byte[] none = FStr("None"), terminator = [.. none, .. none];
    var found = save.AsSpan(12).IndexOf(terminator);
    if (found < 0) throw new InvalidDataException("The CHAF header has no end.");
    var end = 12 + found + terminator.Length;
    var lore = Encoding.UTF8.GetString(save, end, save.Length - end).Split('\n', StringSplitOptions.RemoveEmptyEntries)
        .Select(line => line.Split('=', 2)).ToDictionary(p => p[0], p => double.Parse(p[1], CultureInfo.InvariantCulture));
    if (args.Length == 4)
    {
        var value = double.Parse(args[3], CultureInfo.InvariantCulture);
        if (args[2] is "gold" or "goldcoins")
            BinaryPrimitives.WriteInt32LittleEndian(save.AsSpan(Header(args[2])), checked((int)value));
        else if (lore.ContainsKey(args[2])) lore[args[2]] = value;
        else throw new InvalidDataException($"The save has no field '{args[2]}'.");
        var text = string.Concat(lore.Select(p => $"{p.Key}={p.Value.ToString("R", CultureInfo.InvariantCulture)}\n"));
        File.WriteAllBytes(args[1], [.. save.AsSpan(0, end), .. Encoding.UTF8.GetBytes(text)]);
    }
    double Value(string key) => key is "gold" or "goldcoins"
        ? BinaryPrimitives.ReadInt32LittleEndian(save.AsSpan(Header(key))) : lore.GetValueOrDefault(key, -1);
    Console.Out.Write(string.Concat(keys.Select(k => Value(k).ToString("R", CultureInfo.InvariantCulture) + "\n")));
    return 0;

    // The offset of a header field's int32: its name, "IntProperty", four zero bytes, size 4, one zero byte.
    int Header(string key)
    {
        byte[] tag = [.. FStr(key == "gold" ? "Gold" : "GoldGold"), .. FStr("IntProperty"), 0, 0, 0, 0, 4, 0, 0, 0, 0];
        var at = save.AsSpan(0, end).IndexOf(tag);
        return at < 0 ? throw new InvalidDataException($"The header has no field for '{key}'.") : at + tag.Length;
    }
}
catch (Exception e)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}

// A length-prefixed string with its trailing zero byte.
static byte[] FStr(string s) => [.. BitConverter.GetBytes(s.Length + 1), .. Encoding.ASCII.GetBytes(s), 0];

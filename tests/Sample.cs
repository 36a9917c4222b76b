/*
 * Builds .msbt bytes without using MsbtFile, so that reading them and writing them back can be
 * compared byte for byte. The byte order helper, label hash, text encodings and 16-byte section
 * padding are all reimplemented here.
 */
using System.Text;

namespace MsbtSharp.Tests;

/// <summary>Small .msbt files made by hand to the layout of msbt-format.md.</summary>
internal static class Sample
{
    public const string Tags = """
        [
          { "name": "Color", "group": 0, "type": 3,
            "arguments": [ { "name": "color", "dataType": "u16", "valueMap": { "0": "White", "1": "Red" } } ] },
          { "name": "Ruby", "group": 0, "type": 0, "arguments": [ { "name": "rt", "dataType": "str" } ] },
          { "name": "Size", "group": 0, "type": 2, "arguments": [ { "name": "percent", "dataType": "u8" } ] }
        ]
        """;

    /// <summary>LBL1 with 101 slots, an NLI1, ATR1 (each entry the style as u32, then bytes 12 34), TSY1 and TXT2.</summary>
    public static byte[] Make(MsbtEncoding encoding, bool big, params (string Label, uint Style, MsbtRun[] Runs)[] messages)
    {
        byte[] N(uint value, int size)
            => Enumerable.Range(0, size).Select(i => (byte)(value >> 8 * (big ? size - 1 - i : i))).ToArray();
        int width = 1 << (int)encoding;
        Encoding text = encoding switch
        {
            MsbtEncoding.Utf8 => new UTF8Encoding(false),
            MsbtEncoding.Utf16 => new UnicodeEncoding(big, false),
            _ => new UTF32Encoding(big, false),
        };

        const uint slots = 101;
        // Uses the same hash as WriteLabels. For ASCII labels the ASCII and UTF-8 bytes are the
        // same, so both pick the same slot.
        var bySlot = messages.Select((m, i) => (m.Label, Index: (uint)i)).ToLookup(l => Hash(l.Label) % slots);
        var labels = new List<byte>(N(slots, 4));
        var names = new List<byte>();
        for (uint slot = 0; slot < slots; slot++)
        {
            // First-label offsets count from the section start, past 4 + 8 * 101 = 812 bytes of
            // count and slot table.
            labels.AddRange([.. N((uint)bySlot[slot].Count(), 4), .. N((uint)(4 + 8 * slots + names.Count), 4)]);
            foreach (var (label, index) in bySlot[slot])
                names.AddRange([(byte)label.Length, .. Encoding.ASCII.GetBytes(label), .. N(index, 4)]);
        }
        labels.AddRange(names);

        var bodies = messages.Select(m => m.Runs.SelectMany(run => run switch
        {
            MsbtText t => text.GetBytes(t.Text),
            MsbtTag t => [.. N(0x0E, width), .. N(t.Group, 2), .. N(t.Type, 2), .. N((uint)t.Params.Length, 2), .. t.Params],
            MsbtTagEnd t => [.. N(0x0F, width), .. N(t.Group, 2), .. N(t.Type, 2)],
            _ => throw new ArgumentException(run.ToString()),
        }).Concat(N(0, width)).ToArray()).ToList();
        var texts = new List<byte>(N((uint)messages.Length, 4));
        // With two messages, the first text offset is 4 + 4 * 2 = 12.
        int offset = 4 + 4 * messages.Length;
        foreach (var body in bodies)
        {
            texts.AddRange(N((uint)offset, 4));
            offset += body.Length;
        }

        var file = new List<byte>();
        // The header is the magic, FEFF in the chosen byte order, two zero bytes, the encoding at
        // 0x0C, 3 at 0x0D, the section count 5 at 0x0E, and 16 zero bytes up to 0x20. The length
        // at 0x12 is filled in last.
        file.AddRange([.. "MsgStdBn"u8, .. N(0xFEFF, 2), 0, 0, (byte)encoding, 3, .. N(5, 2), .. new byte[16]]);
        foreach (var (magic, data) in new (string, IEnumerable<byte>)[]
        {
            ("LBL1", labels),
            ("NLI1", [1, 2, 3, 4, 5]),
            ("ATR1", [.. N((uint)messages.Length, 4), .. N(4, 4), .. messages.SelectMany(m => N(m.Style, 4)), 0x12, 0x34]),
            ("TSY1", messages.SelectMany(m => N(m.Style, 4))),
            ("TXT2", texts.Concat(bodies.SelectMany(b => b))),
        })
        {
            // Each section gets a 16-byte header of magic, size and eight zero bytes, and is
            // padded with 0xAB as Write does, so Read finds each section at the next 16-byte
            // boundary.
            file.AddRange([.. Encoding.ASCII.GetBytes(magic), .. N((uint)data.Count(), 4), .. new byte[8], .. data]);
            while (file.Count % 16 != 0)
                file.Add(0xAB);
        }
        byte[] bytes = [.. file];
        N((uint)bytes.Length, 4).CopyTo(bytes, 0x12);
        return bytes;
    }

    private static uint Hash(string label) => Encoding.ASCII.GetBytes(label).Aggregate(0u, (hash, b) => hash * 0x492 + b);
}

/*
 * Parses an .msbt byte array into its 32-byte header and a list of sections, each starting at the
 * next 16-byte boundary, then decodes TXT2, LBL1, ATR1 and TSY1 into Messages. Write keeps the
 * header and section order, rebuilds those four sections from Messages, copies every other
 * section's data unchanged, pads each section to 16 bytes and patches the total length. Read
 * stores the header, the sections, the LBL1 slot count and the ATR1 trailing bytes so that Write
 * can reuse them. BigEndian and Encoding are fixed at construction and set the byte order and
 * character width for every number and text.
 */
using System.Text;

namespace MsbtSharp;

/// <summary>
/// An .msbt message file: the messages of its LBL1, ATR1, TSY1 and TXT2 sections, and every section as read.
/// </summary>
public sealed class MsbtFile
{
    private const int HeaderSize = 0x20;

    /// <summary>The header as read.</summary>
    private byte[] header = [];

    /// <summary>Every section in the file's order, its data as read.</summary>
    private readonly List<(string Magic, byte[] Data)> sections = [];

    /// <summary>LBL1's slot count.</summary>
    private uint slotCount;

    /// <summary>ATR1's bytes after the entries.</summary>
    private byte[] attributeRest = [];

    public List<MsbtMessage> Messages { get; } = [];

    public MsbtEncoding Encoding { get; init; }

    public bool BigEndian { get; init; }

    /// <summary>The size of an ATR1 entry; 0 without ATR1.</summary>
    public int AttributeSize { get; private set; }

    /// <summary>The size of a character: 1, 2 or 4 bytes.</summary>
    private int CharSize => 1 << (int)Encoding;

    /// <summary>
    /// Created on first use and then cached; any encoding value other than Utf8 and Utf16 is
    /// treated as UTF-32.
    /// </summary>
    private System.Text.Encoding TextEncoding => field ??= Encoding switch
    {
        MsbtEncoding.Utf8 => new UTF8Encoding(false),
        MsbtEncoding.Utf16 => new UnicodeEncoding(BigEndian, false),
        _ => new UTF32Encoding(BigEndian, false),
    };

    public static MsbtFile Read(byte[] bytes)
    {
        // Input that is shorter than the header, or that does not start with the ASCII magic, is
        // rejected with InvalidDataException, which Program turns into exit code 1.
        if (bytes.Length < HeaderSize || System.Text.Encoding.ASCII.GetString(bytes, 0, 8) != "MsgStdBn")
            throw new InvalidDataException("Not an .msbt file: it does not start with MsgStdBn.");
        // Byte 8 being 0xFE means the byte order mark was stored FE FF. BigEndian is set in this
        // initializer, before the Get calls below depend on it.
        var file = new MsbtFile
        {
            header = bytes[..HeaderSize],
            BigEndian = bytes[8] == 0xFE,
            Encoding = (MsbtEncoding)bytes[0x0C],
        };
        int at = HeaderSize;
        for (uint count = file.Get(bytes, 0x0E, 2); count > 0; count--)
        {
            // Each section has a 16-byte header: a 4-byte magic, the 4-byte data size at offset 4,
            // then 8 bytes that are not kept. The section's data follows the header.
            int size = (int)file.Get(bytes, at + 4, 4);
            file.sections.Add((System.Text.Encoding.ASCII.GetString(bytes, at, 4), bytes[(at + 16)..(at + 16 + size)]));
            // Rounds up to the next multiple of 16. With at = 32 and size = 5: 32 + 16 + 5 = 53,
            // plus 15 gives 68, and masking gives 64.
            at = (at + 16 + size + 15) & ~15;
        }
        file.ReadMessages();
        return file;
    }

    /// <summary>The file's bytes: LBL1, ATR1, TSY1 and TXT2 made anew from Messages, every other section as read.</summary>
    public byte[] Write()
    {
        var bytes = new List<byte>(header);
        foreach (var (magic, data) in sections)
        {
            // A message with no Attribute is written as AttributeSize zero bytes, and one with no
            // Style is written as 0, so messages added after reading still get entries.
            byte[] body = magic switch
            {
                "LBL1" => WriteLabels(),
                "ATR1" => [.. Number((uint)Messages.Count, 4), .. Number((uint)AttributeSize, 4),
                    .. Messages.SelectMany(m => m.Attribute ?? new byte[AttributeSize]), .. attributeRest],
                "TSY1" => [.. Messages.SelectMany(m => Number(m.Style ?? 0, 4))],
                "TXT2" => WriteTexts(),
                _ => data,
            };
            bytes.AddRange([.. System.Text.Encoding.ASCII.GetBytes(magic), .. Number((uint)body.Length, 4), .. new byte[8], .. body]);
            // Because the header is 32 bytes, padding the list to a multiple of 16 puts the next
            // section where Read expects it.
            while (bytes.Count % 16 != 0)
                bytes.Add(0xAB);
        }
        byte[] result = [.. bytes];
        Number((uint)result.Length, 4).CopyTo(result, 0x12);
        return result;
    }

    /// <summary>Each label in the slot of its hash, the slots' runs in the order of their message index.</summary>
    private byte[] WriteLabels()
    {
        // Unlabelled messages get no entry. Each label's UTF-8 bytes are hashed as hash * 0x492 +
        // byte, with uint wraparound, and the result is taken mod slotCount. For "ab", 97 * 0x492
        // + 98 = 113588, which mod 101 gives slot 64. The lookup keeps message order within a
        // slot.
        var bySlot = Messages.Select((m, i) => (Index: i, Name: m.Label is { } label ? System.Text.Encoding.UTF8.GetBytes(label) : null))
            .Where(l => l.Name is not null)
            .ToLookup(l => l.Name!.Aggregate(0u, (hash, b) => hash * 0x492 + b) % slotCount);
        var data = new List<byte>(Number(slotCount, 4));
        var names = new List<byte>();
        for (uint slot = 0; slot < slotCount; slot++)
        {
            // Each slot entry holds its label count and the offset of its first label. The offset
            // counts from the section start, past the 4-byte count and 8 bytes per slot, so with
            // 101 slots the first label sits at 812.
            data.AddRange([.. Number((uint)bySlot[slot].Count(), 4), .. Number(4 + 8 * slotCount + (uint)names.Count, 4)]);
            foreach (var (i, name) in bySlot[slot])
                names.AddRange([(byte)name!.Length, .. name, .. Number((uint)i, 4)]);
        }
        return [.. data, .. names];
    }

    private byte[] WriteTexts()
    {
        var texts = Messages.Select(WriteRuns).ToList();
        var data = new List<byte>(Number((uint)texts.Count, 4));
        // Offsets count from the section start, past the 4-byte count and 4 bytes per message.
        // With two messages, the first text starts at 12.
        uint offset = 4 + 4 * (uint)texts.Count;
        foreach (var text in texts)
        {
            data.AddRange(Number(offset, 4));
            offset += (uint)text.Count;
        }
        return [.. data, .. texts.SelectMany(t => t)];
    }

    private List<byte> WriteRuns(MsbtMessage message)
    {
        var bytes = new List<byte>();
        foreach (var run in message.Runs)
        {
            switch (run)
            {
                case MsbtText text:
                    bytes.AddRange(TextEncoding.GetBytes(text.Text));
                    break;
                case MsbtTag tag:
                    // A tag is the 0x0E character at full character width, then group, type and
                    // parameter byte count as 2-byte numbers, then the parameters unchanged.
                    bytes.AddRange([.. Number(0x0E, CharSize), .. Number(tag.Group, 2), .. Number(tag.Type, 2),
                        .. Number((uint)tag.Params.Length, 2), .. tag.Params]);
                    break;
                case MsbtTagEnd end:
                    bytes.AddRange([.. Number(0x0F, CharSize), .. Number(end.Group, 2), .. Number(end.Type, 2)]);
                    break;
            }
        }
        // Every message ends with a 0 character, which is where ReadRuns stops. An empty message
        // is just this terminator.
        bytes.AddRange(Number(0, CharSize));
        return bytes;
    }

    private byte[]? Section(string magic) => sections.Find(s => s.Magic == magic).Data;

    private void ReadMessages()
    {
        // TXT2 is read first because it creates Messages; LBL1, ATR1 and TSY1 only assign values
        // to those messages by index.
        if (Section("TXT2") is { } texts)
        {
            for (int i = 0; i < Get(texts, 0, 4); i++)
            {
                var message = new MsbtMessage();
                message.Runs.AddRange(ReadRuns(texts, (int)Get(texts, 4 + 4 * i, 4)));
                Messages.Add(message);
            }
        }
        if (Section("LBL1") is { } labels)
        {
            slotCount = Get(labels, 0, 4);
            for (int slot = 0; slot < slotCount; slot++)
            {
                // After the 4-byte slot count, each slot takes 8 bytes: its label count at 4 + 8 *
                // slot and its first label's offset at 8 + 8 * slot.
                int at = (int)Get(labels, 8 + 8 * slot, 4);
                for (uint count = Get(labels, 4 + 8 * slot, 4); count > 0; count--)
                {
                    int length = labels[at];
                    Messages[(int)Get(labels, at + 1 + length, 4)].Label = System.Text.Encoding.UTF8.GetString(labels, at + 1, length);
                    at += 5 + length;
                }
            }
        }
        if (Section("ATR1") is { } attributes)
        {
            int count = (int)Get(attributes, 0, 4);
            AttributeSize = (int)Get(attributes, 4, 4);
            // With an entry size of 0 no entries are cut, so every Attribute stays null.
            for (int i = 0; i < count && AttributeSize > 0; i++)
                Messages[i].Attribute = attributes[(8 + i * AttributeSize)..(8 + (i + 1) * AttributeSize)];
            attributeRest = attributes[(8 + count * AttributeSize)..];
        }
        if (Section("TSY1") is { } styles)
        {
            for (int i = 0; i < Messages.Count; i++)
                Messages[i].Style = Get(styles, 4 * i, 4);
        }
    }

    /// <summary>A message's text from its offset to its 0 character, split into text, tags and tag ends.</summary>
    private List<MsbtRun> ReadRuns(byte[] data, int at)
    {
        var runs = new List<MsbtRun>();
        int text = at;
        while (true)
        {
            // Reads one character unit as a number in the file's byte order. UTF-8 multibyte bytes
            // and UTF-16 surrogates never equal 0, 0x0E or 0x0F, so they stay inside a text run.
            uint character = Get(data, at, CharSize);
            if (character is not (0 or 0x0E or 0x0F))
            {
                at += CharSize;
                continue;
            }
            // The text before a marker becomes one run. When nothing precedes the marker no run is
            // added, so an empty message has no runs.
            if (at > text)
                runs.Add(new MsbtText(TextEncoding.GetString(data, text, at - text)));
            if (character == 0)
                return runs;
            ushort group = (ushort)Get(data, at + CharSize, 2);
            ushort type = (ushort)Get(data, at + CharSize + 2, 2);
            at += CharSize + 4;
            if (character == 0x0F)
                runs.Add(new MsbtTagEnd(group, type));
            else
            {
                // Only a start tag carries a 2-byte parameter size after group and type; its
                // parameter bytes are copied out without parsing.
                int size = (int)Get(data, at, 2);
                runs.Add(new MsbtTag(group, type, data[(at + 2)..(at + 2 + size)]));
                at += 2 + size;
            }
            text = at;
        }
    }

    /// <summary>A number as size bytes in the file's byte order.</summary>
    private byte[] Number(uint value, int size)
        => Enumerable.Range(0, size).Select(i => (byte)(value >> 8 * (BigEndian ? size - 1 - i : i))).ToArray();

    /// <summary>An unsigned number of size bytes in the file's byte order.</summary>
    private uint Get(byte[] data, int at, int size)
    {
        // In little-endian order, byte i is shifted by 8 * i; in big-endian order it is shifted by
        // 8 * (size - 1 - i). So bytes 01 02 read as 0x0102 big-endian and 0x0201 little-endian,
        // and Number writes the same layout back.
        uint value = 0;
        for (int i = 0; i < size; i++)
            value |= (uint)data[at + i] << 8 * (BigEndian ? size - 1 - i : i);
        return value;
    }
}

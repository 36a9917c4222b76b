using System.Buffers.Binary;
using System.Text;
using System.Text.RegularExpressions;

namespace MsbtSharp;

/// <summary>
/// The messages of an .msbt as text: "Label: text". Tags look like {{Name arg="value"}} and
/// resolve through the tag definitions.
/// </summary>
internal static partial class MsbtTextFormat
{
    private const byte Pad = 0xCD;

    /// <summary>Extra bytes a writer did not assign, kept in a tag whose type has no extra argument.</summary>
    private const string ExtraName = "extra";

    public static string Write(MsbtFile file, MsbtTags tags)
    {
        var result = new StringBuilder();
        foreach (var message in file.Messages.Where(m => m.Label is not null).OrderBy(m => m.Label, StringComparer.Ordinal))
            result.Append(message.Label).Append(": ").Append(FormatValue(Display(file, message, tags))).Append('\n');
        return result.ToString();
    }

    /// <param name="addNewLabels">True adds a label the .msbt did not have, at the end. False
    /// reports a label the .msbt does not have.</param>
    public static void Apply(MsbtFile file, string text, MsbtTags tags, bool addNewLabels)
    {
        var byLabel = new Dictionary<string, MsbtMessage>();
        foreach (var message in file.Messages)
            if (message.Label is { } label)
                byLabel[label] = message;

        string[] lines = text.Replace("\r\n", "\n").Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i];
            string trimmed = line.Trim();
            if (trimmed.Length == 0 || trimmed.StartsWith('#'))
                continue; // Blank and comment lines.
            int colon = line.IndexOf(':');
            if (colon < 0)
                throw new FormatException($"Line {i + 1} has no 'label: text' form.");
            string label = line[..colon].Trim();
            List<MsbtRun> runs;
            try
            {
                runs = Parse(ParseValue(line[(colon + 1)..]), file, tags);
            }
            catch (FormatException e)
            {
                throw new FormatException($"Line {i + 1} ({label}): {e.Message}", e);
            }

            if (!byLabel.TryGetValue(label, out var message))
            {
                if (!addNewLabels)
                    throw new FormatException($"Line {i + 1}: Unknown MSBT label: {label}");
                message = new MsbtMessage
                {
                    Label = label,
                    Attribute = file.AttributeSize > 0 ? new byte[file.AttributeSize] : null,
                    Style = file.Messages.Any(m => m.Style is not null) ? 0u : null,
                };
                file.Messages.Add(message);
                byLabel[label] = message;
            }
            message.Runs.Clear();
            message.Runs.AddRange(runs);
        }
    }

    // Text -------------------------------------------------------------------

    private static string Display(MsbtFile file, MsbtMessage message, MsbtTags tags)
    {
        var result = new StringBuilder();
        foreach (var run in message.Runs)
        {
            switch (run)
            {
                case MsbtText text:
                    result.Append(Escape(text.Text));
                    break;
                case MsbtTag tag:
                    result.Append(TagToText(file, tag, tags));
                    break;
                case MsbtTagEnd end:
                    result.Append($"{{cmd:0xf:{end.Group}:{end.Type}:}}");
                    break;
            }
        }
        return result.ToString();
    }

    /// <summary>Backslashes, line breaks, tabs and opening braces are escaped, the rest keeps its own text.</summary>
    private static string Escape(string text)
        => text.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r")
               .Replace("\t", "\\t").Replace("{", "\\{");

    private static string Raw(MsbtTag tag)
    {
        string hex = tag.Params.Length == 0 ? "" : "0x" + Convert.ToHexStringLower(tag.Params);
        return $"{{cmd:0xe:{tag.Group}:{tag.Type}:{hex}}}";
    }

    /// <summary>The tag as {{Name arg="value"}} when its definition names it and its bytes read back,
    /// otherwise the raw {cmd:0xe:group:type:hex} so nothing is lost.</summary>
    private static string TagToText(MsbtFile file, MsbtTag tag, MsbtTags tags)
    {
        var definition = tags.Find(tag.Group, tag.Type);
        if (definition is null)
            return Raw(tag);
        // A string argument in a UTF-32 message is kept raw.
        if (file.Encoding == MsbtEncoding.Utf32 && definition.Arguments.Any(a => a.DataType == "str"))
            return Raw(tag);

        // A UTF-16 tag whose data ends in the 0xCD pad is read without that byte first, then with it.
        bool mayOmitPad = file.Encoding == MsbtEncoding.Utf16 && tag.Params.Length > 0
            && tag.Params[^1] == Pad && tag.Params.Length % 2 == 0;
        foreach (bool padded in mayOmitPad ? new[] { true, false } : new[] { false })
        {
            if (Decode(definition, tag.Params, file, padded) is not { } text)
                continue;
            // Text with line breaks or closing braces travels as the raw tag.
            if (text.IndexOfAny(['\n', '\r', '}']) >= 0)
                continue;
            try
            {
                var (group, type, data) = EncodeTag(text, tags, file);
                if (group == tag.Group && type == tag.Type && data.AsSpan().SequenceEqual(tag.Params))
                    return "{{" + text + "}}";
            }
            catch (FormatException) { }
        }
        return Raw(tag);
    }

    /// <summary>The tag's arguments as name="value"; null when the data does not read as the definition.</summary>
    private static string? Decode(MsbtTagDefinition definition, byte[] data, MsbtFile file, bool padded)
    {
        bool big = file.BigEndian;
        var parts = new List<string> { definition.Name };
        int at = 0;
        foreach (var argument in definition.Arguments)
        {
            object value;
            switch (argument.DataType)
            {
                case "u8":
                    if (at + 1 > data.Length) return null;
                    value = (long)data[at];
                    at++;
                    break;
                case "bool":
                    if (at + 1 > data.Length) return null;
                    value = data[at] != 0;
                    at++;
                    break;
                case "u16":
                    if (at + 2 > data.Length) return null;
                    value = (long)U16(data, at, big);
                    at += 2;
                    break;
                case "s16":
                    if (at + 2 > data.Length) return null;
                    value = (long)(short)U16(data, at, big);
                    at += 2;
                    break;
                case "u32":
                    if (at + 4 > data.Length) return null;
                    value = (long)(big
                        ? BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(at))
                        : BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(at)));
                    at += 4;
                    break;
                case "f32":
                    if (at + 4 > data.Length) return null;
                    float single = big
                        ? BinaryPrimitives.ReadSingleBigEndian(data.AsSpan(at))
                        : BinaryPrimitives.ReadSingleLittleEndian(data.AsSpan(at));
                    if (!float.IsFinite(single))
                        return null;
                    value = single.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
                    at += 4;
                    break;
                case "str":
                {
                    if (at + 2 > data.Length) return null;
                    int byteLength = U16(data, at, big);
                    if (at + 2 + byteLength > data.Length) return null;
                    if (file.Encoding == MsbtEncoding.Utf8)
                        value = Encoding.UTF8.GetString(data, at + 2, byteLength);
                    else
                    {
                        if (byteLength % 2 != 0) return null;
                        var text = new StringBuilder();
                        for (int i = 0; i < byteLength; i += 2)
                            text.Append((char)U16(data, at + 2 + i, big));
                        value = text.ToString();
                    }
                    at += 2 + byteLength;
                    break;
                }
                default:
                    return null;
            }

            if (argument.ValueMap is { } values)
            {
                // Compare values, not formatted strings.
                long? asLong = value is long number ? number : value is bool flag ? (flag ? 1 : 0) : null;
                if (asLong is { } key && values.TryGetValue(key, out string? named))
                {
                    parts.Add(argument.Name + "=\"" + named + "\"");
                    continue;
                }
            }
            string display = value is bool b ? (b ? "true" : "false")
                : value is long integer ? integer.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : (string)value;
            parts.Add(argument.Name + "=\"" + display + "\"");
        }

        int end = padded ? data.Length - 1 : data.Length;
        if (end < at)
            return null;
        if (end > at)
            parts.Add(ExtraName + "=\"" + Convert.ToHexString(data.AsSpan(at, end - at)) + "\"");
        return string.Join(' ', parts);
    }

    private static ushort U16(byte[] data, int at, bool big)
        => big ? BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(at))
               : BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at));

    private static string FormatValue(string display)
        => display.Length == 0 || display != display.Trim() || display[0] == '"'
            ? "\"" + display.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""
            : display;

    private static string ParseValue(string raw)
    {
        string trimmed = raw.Trim();
        if (trimmed.Length < 2 || trimmed[0] != '"' || trimmed[^1] != '"')
            return trimmed;
        var value = new StringBuilder();
        string inner = trimmed[1..^1];
        for (int i = 0; i < inner.Length; i++)
        {
            if (inner[i] == '\\' && i + 1 < inner.Length && (inner[i + 1] == '"' || inner[i + 1] == '\\'))
                i++;
            value.Append(inner[i]);
        }
        return value.ToString();
    }

    // Parsing ----------------------------------------------------------------

    /// <summary>The runs of a line: literal text, {{Name ...}} tags and {cmd:...} tags.</summary>
    private static List<MsbtRun> Parse(string display, MsbtFile file, MsbtTags tags)
    {
        var runs = new List<MsbtRun>();
        void AddText(string chunk)
        {
            string text = Unescape(chunk);
            if (text.Length > 0)
                runs.Add(new MsbtText(text));
        }

        int position = 0;
        while (position < display.Length)
        {
            // A match after an odd run of backslashes is escaped text.
            var match = Command().Match(display, position);
            while (match.Success && EscapedAt(display, match.Index))
                match = Command().Match(display, match.Index + 1);
            if (!match.Success)
            {
                AddText(display[position..]);
                break;
            }
            AddText(display[position..match.Index]);
            if (match.Groups[5].Success)
            {
                var (group, type, data) = EncodeTag(match.Groups[5].Value, tags, file);
                runs.Add(new MsbtTag(group, type, data));
            }
            else
            {
                ushort group = ushort.Parse(match.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
                ushort type = ushort.Parse(match.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture);
                string hex = match.Groups[4].Value.Replace("0x", "").Replace(" ", "");
                if (hex.Length % 2 != 0)
                    throw new FormatException($"The data of {match.Value} has an odd number of hex digits.");
                byte[] data = Convert.FromHexString(hex);
                switch (match.Groups[1].Value.ToLowerInvariant().Replace("0x", ""))
                {
                    case "e":
                        runs.Add(new MsbtTag(group, type, data));
                        break;
                    case "f" when data.Length == 0:
                        runs.Add(new MsbtTagEnd(group, type));
                        break;
                    default:
                        throw new FormatException($"{match.Value} must start {{cmd:0xe: or {{cmd:0xf:.");
                }
            }
            position = match.Index + match.Length;
        }
        return runs;
    }

    /// <summary>Whether the character at index is escaped, by an odd run of backslashes before it.</summary>
    private static bool EscapedAt(string text, int index)
    {
        int backslashes = 0;
        while (index - 1 - backslashes >= 0 && text[index - 1 - backslashes] == '\\')
            backslashes++;
        return backslashes % 2 == 1;
    }

    private static string Unescape(string text)
    {
        var result = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            char? escaped = text[i] == '\\' && i + 1 < text.Length
                ? text[i + 1] switch { 'n' => '\n', 'r' => '\r', 't' => '\t', '\\' => '\\', '{' => '{', _ => null }
                : null;
            if (escaped is { } character)
            {
                result.Append(character);
                i++;
            }
            else
                result.Append(text[i]);
        }
        return result.ToString();
    }

    // Tag encoding -----------------------------------------------------------

    /// <summary>{{Name arg="value" extra="byte"}} to a group, type and data.</summary>
    private static (ushort Group, ushort Type, byte[] Data) EncodeTag(string content, MsbtTags tags,
        MsbtFile file)
    {
        bool big = file.BigEndian;
        string[] tokens = Split(content);
        if (tokens.Length == 0)
            throw new FormatException("An empty {{ }} tag.");
        var definition = tags.Find(tokens[0])
            ?? throw new FormatException($"Unknown tag {tokens[0]}. Use {{cmd:0xe:group:type:0xHEX}} for a tag without a definition.");
        var values = new Dictionary<string, string>();
        foreach (string token in tokens.Skip(1))
        {
            int equals = token.IndexOf('=');
            if (equals > 0)
                values[token[..equals]] = token[(equals + 1)..];
        }

        var bytes = new List<byte>();
        void Put16(ushort value)
        {
            Span<byte> span = stackalloc byte[2];
            if (big) BinaryPrimitives.WriteUInt16BigEndian(span, value);
            else BinaryPrimitives.WriteUInt16LittleEndian(span, value);
            bytes.AddRange(span.ToArray());
        }

        foreach (var argument in definition.Arguments)
        {
            values.TryGetValue(argument.Name, out string? text);
            if (argument.DataType == "str")
            {
                text ??= "";
                if (file.Encoding == MsbtEncoding.Utf8)
                {
                    byte[] utf8 = Encoding.UTF8.GetBytes(text);
                    Put16((ushort)utf8.Length);
                    bytes.AddRange(utf8);
                }
                else
                {
                    Put16((ushort)(text.Length * 2));
                    foreach (char c in text)
                        Put16(c);
                }
            }
            else if (argument.DataType == "f32")
            {
                if (!float.TryParse(text ?? "0", System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float number))
                    throw new FormatException($"{definition.Name}: {argument.Name}=\"{text}\" is not a number.");
                byte[] data = new byte[4];
                if (file.BigEndian) BinaryPrimitives.WriteSingleBigEndian(data, number);
                else BinaryPrimitives.WriteSingleLittleEndian(data, number);
                bytes.AddRange(data);
            }
            else
            {
                long value = 0;
                if (text is not null)
                {
                    // A name first, then a number or, for bool, true.
                    if (argument.ValueMap?.FirstOrDefault(e => e.Value == text) is { Value: not null } hit)
                        value = hit.Key;
                    else if (argument.DataType == "bool")
                        value = text.Equals("true", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                    else if (!long.TryParse(text, System.Globalization.NumberStyles.AllowLeadingSign,
                        System.Globalization.CultureInfo.InvariantCulture, out value))
                        throw new FormatException($"{definition.Name}: {argument.Name}=\"{text}\" is not a number.");
                }
                switch (argument.DataType)
                {
                    case "u8":
                        if (value is < 0 or > 0xff)
                            throw new FormatException($"{definition.Name}: {argument.Name} must be 0 to 255.");
                        bytes.Add((byte)value);
                        break;
                    case "u16":
                        if (value is < 0 or > 0xffff)
                            throw new FormatException($"{definition.Name}: {argument.Name} must be 0 to 65535.");
                        Put16((ushort)value);
                        break;
                    case "s16":
                        if (value is < short.MinValue or > short.MaxValue)
                            throw new FormatException($"{definition.Name}: {argument.Name} must be -32768 to 32767.");
                        Put16((ushort)(short)value);
                        break;
                    case "u32":
                        if (value is < 0 or > uint.MaxValue)
                            throw new FormatException($"{definition.Name}: {argument.Name} must be 0 to {uint.MaxValue}.");
                        byte[] number = new byte[4];
                        if (file.BigEndian) BinaryPrimitives.WriteUInt32BigEndian(number, (uint)value);
                        else BinaryPrimitives.WriteUInt32LittleEndian(number, (uint)value);
                        bytes.AddRange(number);
                        break;
                    case "bool":
                        bytes.Add((byte)(value != 0 ? 1 : 0));
                        break;
                    default:
                        throw new FormatException($"{definition.Name}: unknown argument type {argument.DataType}.");
                }
            }
        }

        // The extra argument holds trailing bytes as hex, unless the definition has an argument of that name.
        if (values.TryGetValue(ExtraName, out string? extraHex)
            && definition.Arguments.All(a => a.Name != ExtraName))
        {
            if (extraHex.Length % 2 != 0 || !extraHex.All(Uri.IsHexDigit))
                throw new FormatException($"{definition.Name}: extra=\"{extraHex}\" is not hex bytes.");
            bytes.AddRange(Convert.FromHexString(extraHex));
        }

        // Outside UTF-8, tag data is padded to an even length with 0xCD.
        if (file.Encoding != MsbtEncoding.Utf8 && bytes.Count % 2 != 0)
            bytes.Add(Pad);
        return (definition.Group, definition.Type, bytes.ToArray());
    }

    /// <summary>Name arg="two words" to Name and arg=two words; quotes group words and are dropped.</summary>
    private static string[] Split(string content)
    {
        var tokens = new List<string>();
        var token = new StringBuilder();
        bool quoted = false;
        bool any = false;
        foreach (char c in content)
        {
            if (c == '"')
            {
                quoted = !quoted;
                any = true;
                continue;
            }
            if (char.IsWhiteSpace(c) && !quoted)
            {
                if (any || token.Length > 0)
                    tokens.Add(token.ToString());
                token.Clear();
                any = false;
                continue;
            }
            token.Append(c);
        }
        if (any || token.Length > 0)
            tokens.Add(token.ToString());
        return tokens.ToArray();
    }

    [GeneratedRegex(@"\{cmd:([^:}]+):(\d+):(\d+):([^}]*)\}|\{\{([^}]+)\}\}")]
    private static partial Regex Command();
}

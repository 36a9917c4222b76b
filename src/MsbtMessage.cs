namespace MsbtSharp;

/// <summary>
/// One message of an .msbt: its label, attribute, style and text.
/// </summary>
public sealed class MsbtMessage
{
    /// <summary>Null when the file has no label for the message.</summary>
    public string? Label { get; set; }

    /// <summary>The message's ATR1 entry; null when the file has none or its entries are empty.</summary>
    public byte[]? Attribute { get; set; }

    /// <summary>The message's TSY1 style; null when the file has no TSY1.</summary>
    public uint? Style { get; set; }

    public List<MsbtRun> Runs { get; } = [];
}

/// <summary>A part of a message's text.</summary>
public abstract record MsbtRun;

/// <summary>Consecutive text characters.</summary>
public sealed record MsbtText(string Text) : MsbtRun;

/// <summary>A tag started by character 0x0E, with its data as stored.</summary>
public sealed record MsbtTag(ushort Group, ushort Type, byte[] Params) : MsbtRun;

/// <summary>A tag end, character 0x0F.</summary>
public sealed record MsbtTagEnd(ushort Group, ushort Type) : MsbtRun;

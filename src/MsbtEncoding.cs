namespace MsbtSharp;

/// <summary>
/// How a message's text is encoded.
/// </summary>
public enum MsbtEncoding : byte
{
    /// <summary>
    /// Stored as a byte; tag data outside Utf8 is padded to even length with 0xCD.
    /// </summary>
    Utf8 = 0x00,
    Utf16 = 0x01,
    Utf32 = 0x02,
}

/*
 * Round-trips a generated file through Read and Write for each encoding and byte order.
 */
namespace MsbtSharp.Tests;

public class MsbtFileTests
{
    [Theory]
    [InlineData(MsbtEncoding.Utf8, false)]
    [InlineData(MsbtEncoding.Utf8, true)]
    [InlineData(MsbtEncoding.Utf16, false)]
    [InlineData(MsbtEncoding.Utf16, true)]
    [InlineData(MsbtEncoding.Utf32, false)]
    [InlineData(MsbtEncoding.Utf32, true)]
    public void Reads_labels_attributes_styles_and_runs_and_writes_the_same_bytes_back(MsbtEncoding encoding, bool big)
    {
        MsbtRun[] runs = [new MsbtText("Héllo 😀 "), new MsbtTag(1, 2, [0xAA, 0xBB, 0xCC]), new MsbtText("x"), new MsbtTagEnd(1, 2)];
        byte[] bytes = Sample.Make(encoding, big, ("greeting", 7, runs), ("empty", 0x01020304, []));

        var file = MsbtFile.Read(bytes);

        Assert.Equal((encoding, big, 4), (file.Encoding, file.BigEndian, file.AttributeSize));
        Assert.Equal(["greeting", "empty"], file.Messages.Select(m => m.Label));
        Assert.Equal([7u, 0x01020304u], file.Messages.Select(m => m.Style));
        // Sample stores each message's style as its 4-byte ATR1 entry, so 0x01020304 appears as 01
        // 02 03 04 big-endian and 04 03 02 01 little-endian.
        Assert.Equal(big ? [1, 2, 3, 4] : [4, 3, 2, 1], file.Messages[1].Attribute);
        Assert.Equivalent(runs, file.Messages[0].Runs, strict: true);
        Assert.Empty(file.Messages[1].Runs);
        // The rebuilt bytes must match exactly, including the NLI1 section and the padding.
        Assert.Equal(bytes, file.Write());
    }
}

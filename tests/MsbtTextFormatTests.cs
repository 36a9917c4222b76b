/*
 * Checks the text form of messages: tags named from Sample's definitions, tags kept in raw cmd
 * form when their bytes do not fit a definition, text escaping and quoting, and errors reported
 * with their line and label. Most cases write the text, apply it back and expect the original
 * runs.
 */
namespace MsbtSharp.Tests;

public class MsbtTextFormatTests
{
    private static readonly MsbtTags Tags = MsbtTags.Load(Sample.Tags);

    /// <summary>A file of messages m0, m1, … holding the runs given.</summary>
    private static MsbtFile FileOf(MsbtEncoding encoding, params MsbtRun[][] messages)
    {
        // The file is built directly rather than read, so it has no sections; only Messages, their
        // labels and Encoding matter here.
        var file = new MsbtFile { Encoding = encoding };
        for (int i = 0; i < messages.Length; i++)
        {
            var message = new MsbtMessage { Label = $"m{i}" };
            message.Runs.AddRange(messages[i]);
            file.Messages.Add(message);
        }
        return file;
    }

    /// <summary>Write gives the text expected, and Apply of that text gives back the same runs.</summary>
    private static void AssertWritesAndReadsBack(MsbtFile file, string expected)
    {
        var runs = file.Messages.Select(m => m.Runs.ToList()).ToList();
        string text = MsbtTextFormat.Write(file, Tags);
        // Write is expected to end every line with a single \n.
        Assert.Equal(expected.ReplaceLineEndings("\n") + "\n", text);

        MsbtTextFormat.Apply(file, text, Tags, addNewLabels: false);
        Assert.Equivalent(runs, file.Messages.Select(m => m.Runs), strict: true);
    }

    [Fact]
    public void Tags_are_named_through_their_definitions_and_value_maps()
    {
        // These UTF-16 files are little-endian, so [1, 0] is the u16 value 1, shown as Red through
        // the value map, while 7 has no map entry. Ruby's first two bytes, 4, match the byte
        // length of "ab" in UTF-16.
        AssertWritesAndReadsBack(FileOf(MsbtEncoding.Utf16,
            [new MsbtTag(0, 3, [1, 0])],
            [new MsbtTag(0, 3, [7, 0])],
            [new MsbtTag(0, 0, [4, 0, (byte)'a', 0, (byte)'b', 0])],
            [new MsbtTag(0, 2, [50, 0xCD])],
            [new MsbtTag(0, 2, [50, 1])]), """
            m0: {{Color color="Red"}}
            m1: {{Color color="7"}}
            m2: {{Ruby rt="ab"}}
            m3: {{Size percent="50"}}
            m4: {{Size percent="50" extra="01"}}
            """);
        AssertWritesAndReadsBack(FileOf(MsbtEncoding.Utf8,
            [new MsbtTag(0, 0, [2, 0, 0xC3, 0xA9]), new MsbtTag(0, 2, [50])]), """
            m0: {{Ruby rt="é"}}{{Size percent="50"}}
            """);
    }

    [Fact]
    public void Tags_whose_bytes_do_not_read_back_stay_cmd()
    {
        // A one-byte payload for the u16 Color argument, and a group and type with no definition,
        // both stay raw.
        AssertWritesAndReadsBack(FileOf(MsbtEncoding.Utf16,
            [new MsbtTag(0, 3, [1])],
            [new MsbtTag(9, 9, [])]), """
            m0: {cmd:0xe:0:3:0x01}
            m1: {cmd:0xe:9:9:}
            """);
        // In UTF-32, two bytes cannot form a character, so this Ruby payload stays raw, with its
        // bytes shown as one hex string.
        AssertWritesAndReadsBack(FileOf(MsbtEncoding.Utf32,
            [new MsbtTag(0, 0, [2, 0, (byte)'a', 0])]), """
            m0: {cmd:0xe:0:0:0x02006100}
            """);
    }

    [Fact]
    public void Text_is_escaped_and_quoted_where_needed()
    {
        AssertWritesAndReadsBack(FileOf(MsbtEncoding.Utf16,
            [new MsbtText("C:\\dir\n\t{{Color}}")],
            [new MsbtText(" padded ")],
            [new MsbtText("\"quoted\" \\")],
            []), """
            m0: C:\\dir\n\t\{\{Color}}
            m1: " padded "
            m2: "\"quoted\" \\\\"
            m3: ""
            """);
    }

    [Theory]
    [InlineData("no colon here", "Line 2 has no 'label: text' form.")]
    [InlineData("m9: new", "Line 2: Unknown MSBT label: m9")]
    [InlineData("m0: {{Bold}}", "Line 2 (m0): Unknown tag Bold.")]
    [InlineData("m0: {{Size percent=\"300\"}}", "Line 2 (m0): Size: percent must be 0 to 255.")]
    [InlineData("m0: {cmd:0xe:0:3:0x123}", "Line 2 (m0): The data of {cmd:0xe:0:3:0x123} has an odd number of hex digits.")]
    public void Apply_reports_a_mistake_with_its_line(string line, string message)
    {
        var file = FileOf(MsbtEncoding.Utf16, [new MsbtText("kept")]);

        var error = Assert.Throws<FormatException>(
            () => MsbtTextFormat.Apply(file, "# a comment\n" + line, Tags, addNewLabels: false));

        Assert.StartsWith(message, error.Message);
    }
}

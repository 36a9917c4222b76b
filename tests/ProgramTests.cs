/*
 * Runs Program.Main against files in a fresh temporary folder for each test instance. It checks
 * export output with and without tag definitions, exit code 1 with no output file for bad input,
 * and that import changes only the messages named in the text and can add new ones.
 */
namespace MsbtSharp.Tests;

public class ProgramTests
{
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;

    private string PathOf(string name) => Path.Combine(folder, name);

    [Fact]
    public void Export_writes_a_line_a_message_in_label_order()
    {
        // The messages are stored b then a, yet the expected export lists a first.
        File.WriteAllBytes(PathOf("in.msbt"), Sample.Make(MsbtEncoding.Utf16, false,
            ("b", 0, [new MsbtText("Hi "), new MsbtTag(0, 3, [1, 0]), new MsbtText("you"), new MsbtTagEnd(0, 3)]),
            ("a", 0, [new MsbtText("First")])));
        File.WriteAllText(PathOf("tags.json"), Sample.Tags);

        Assert.Equal(0, Program.Main(["export", PathOf("in.msbt"), PathOf("named.txt"), "--tags", PathOf("tags.json")]));
        Assert.Equal(0, Program.Main(["export", PathOf("in.msbt"), PathOf("raw.txt")]));

        // Even with definitions loaded, the tag end is expected in {cmd:0xf:...} form.
        Assert.Equal("a: First\nb: Hi {{Color color=\"Red\"}}you{cmd:0xf:0:3:}\n", File.ReadAllText(PathOf("named.txt")));
        Assert.Equal("a: First\nb: Hi {cmd:0xe:0:3:0x0100}you{cmd:0xf:0:3:}\n", File.ReadAllText(PathOf("raw.txt")));
    }

    [Fact]
    public void Export_of_a_file_that_is_no_msbt_fails_and_writes_nothing()
    {
        File.WriteAllText(PathOf("in.msbt"), "not a message file at all");

        Assert.Equal(1, Program.Main(["export", PathOf("in.msbt"), PathOf("out.txt")]));
        Assert.False(File.Exists(PathOf("out.txt")));
    }

    [Fact]
    public void Import_applies_the_text_and_keeps_the_rest_of_the_file()
    {
        MsbtRun[] hello = [new MsbtText("Hello")];
        File.WriteAllBytes(PathOf("in.msbt"), Sample.Make(MsbtEncoding.Utf16, false, ("a", 1, hello), ("b", 2, hello)));
        File.WriteAllText(PathOf("tags.json"), Sample.Tags);
        // b is absent from the text and keeps its runs; New is appended as a third message.
        File.WriteAllText(PathOf("in.txt"), "a: {{Color color=\"Red\"}}Hi\nNew: added\n");

        Assert.Equal(0, Program.Main(["import", PathOf("in.msbt"), PathOf("in.txt"), PathOf("out.msbt"),
            "--tags", PathOf("tags.json"), "--add-new-labels"]));

        // The new message has no style or attribute, so it is expected with style 0. In Sample
        // that also makes its ATR1 entry four zero bytes, which is what Write produces for a null
        // Attribute.
        Assert.Equal(Sample.Make(MsbtEncoding.Utf16, false,
            ("a", 1, [new MsbtTag(0, 3, [1, 0]), new MsbtText("Hi")]), ("b", 2, hello), ("New", 0, [new MsbtText("added")])),
            File.ReadAllBytes(PathOf("out.msbt")));
    }

    [Fact]
    public void Import_of_a_new_label_without_add_new_labels_fails_and_writes_nothing()
    {
        File.WriteAllBytes(PathOf("in.msbt"), Sample.Make(MsbtEncoding.Utf16, false, ("a", 0, [])));
        File.WriteAllText(PathOf("in.txt"), "New: added\n");

        Assert.Equal(1, Program.Main(["import", PathOf("in.msbt"), PathOf("in.txt"), PathOf("out.msbt")]));
        Assert.False(File.Exists(PathOf("out.msbt")));
    }
}

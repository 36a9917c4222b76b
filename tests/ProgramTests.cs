namespace MsbtSharp.Tests;

public class ProgramTests
{
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;

    private string PathOf(string name) => Path.Combine(folder, name);

    [Fact]
    public void Export_writes_a_line_a_message_in_label_order()
    {
        File.WriteAllBytes(PathOf("in.msbt"), Sample.Make(MsbtEncoding.Utf16, false,
            ("b", 0, [new MsbtText("Hi "), new MsbtTag(0, 3, [1, 0]), new MsbtText("you"), new MsbtTagEnd(0, 3)]),
            ("a", 0, [new MsbtText("First")])));
        File.WriteAllText(PathOf("tags.json"), Sample.Tags);

        Assert.Equal(0, Program.Main(["export", PathOf("in.msbt"), PathOf("named.txt"), "--tags", PathOf("tags.json")]));
        Assert.Equal(0, Program.Main(["export", PathOf("in.msbt"), PathOf("raw.txt")]));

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
}

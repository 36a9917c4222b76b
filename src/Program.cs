namespace MsbtSharp;

/// <summary>
/// The command line: export an .msbt's messages to text.
/// </summary>
internal static class Program
{
    private const string Usage = """
        MsbtSharp export <file.msbt> <text.txt> [--tags <tags.json>]
        """;

    public static int Main(string[] args)
    {
        var paths = new List<string>();
        string? tagsPath = null;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--tags" && i + 1 < args.Length)
                tagsPath = args[++i];
            else
                paths.Add(args[i]);
        }

        try
        {
            var tags = tagsPath is null ? new MsbtTags([]) : MsbtTags.Load(File.ReadAllText(tagsPath));
            switch (paths)
            {
                case ["export", var msbt, var text]:
                    File.WriteAllText(text, MsbtTextFormat.Write(MsbtFile.Read(File.ReadAllBytes(msbt)), tags));
                    return 0;
                default:
                    Console.Error.WriteLine(Usage);
                    return 2;
            }
        }
        catch (InvalidDataException e)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }
}

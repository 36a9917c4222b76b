/*
 * Sorts the command-line arguments into paths and options. It then either exports an .msbt's
 * messages to a text file, or applies a text file to an .msbt and writes the result to a new file.
 */
namespace MsbtSharp;

/// <summary>
/// The command line: export an .msbt's messages to text, import edited text back.
/// </summary>
internal static class Program
{
    private const string Usage = """
        MsbtSharp export <file.msbt> <text.txt> [--tags <tags.json>]
        MsbtSharp import <file.msbt> <text.txt> <out.msbt> [--tags <tags.json>] [--add-new-labels]
        """;

    public static int Main(string[] args)
    {
        var paths = new List<string>();
        string? tagsPath = null;
        bool addNewLabels = false;
        for (int i = 0; i < args.Length; i++)
        {
            // --tags takes the next argument as its value. A trailing --tags with nothing after it
            // is kept as a path, so the command no longer matches either form.
            if (args[i] == "--tags" && i + 1 < args.Length)
                tagsPath = args[++i];
            else if (args[i] == "--add-new-labels")
                addNewLabels = true;
            else
                paths.Add(args[i]);
        }

        try
        {
            // Without --tags there are no definitions, and ProgramTests expects tags to then
            // appear only in raw cmd form.
            var tags = tagsPath is null ? new MsbtTags([]) : MsbtTags.Load(File.ReadAllText(tagsPath));
            switch (paths)
            {
                // Output is written only after reading and converting succeed, so a failure leaves
                // no output file.
                case ["export", var msbt, var text]:
                    File.WriteAllText(text, MsbtTextFormat.Write(MsbtFile.Read(File.ReadAllBytes(msbt)), tags));
                    return 0;
                case ["import", var msbt, var text, var output]:
                    var file = MsbtFile.Read(File.ReadAllBytes(msbt));
                    MsbtTextFormat.Apply(file, File.ReadAllText(text), tags, addNewLabels);
                    File.WriteAllBytes(output, file.Write());
                    return 0;
                default:
                    Console.Error.WriteLine(Usage);
                    return 2;
            }
        }
        catch (Exception e) when (e is InvalidDataException or FormatException)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }
}

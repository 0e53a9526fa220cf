// Stand-in for the SDK's command-line framework: program options, parameters, and helpers over McMaster's parser.
using System.Reflection;
using McMaster.Extensions.CommandLineUtils;
using OpcLabs.CommandLine.Commands;

namespace OpcLabs.CommandLine
{
    public static class ProgramOptions
    {
        public static bool CaseSensitive { get; set; }

        /// <summary>Whether type names in typed values may be abbreviated to a unique prefix.</summary>
        public static bool Abbreviations { get; set; }

        public static StringComparison StringComparison =>
            CaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

        public static StringComparer StringComparer => CaseSensitive ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;
    }

    /// <summary>A named piece of syntax that help texts refer to as &lt;name&gt;.</summary>
    public sealed class CommandParameter
    {
        public CommandParameter(string name, string syntax)
        {
            Name = name;
            Syntax = syntax;
        }

        public string Name { get; }

        public string Syntax { get; }

        public override string ToString() => "<" + Name + ">";
    }

    /// <summary>How much the commands output, in increasing order.</summary>
    public enum CommandStandardFormat
    {
        Minimal,
        Basic,
        Detailed,
    }

    /// <summary>How results are shown (the "View" output parameter).</summary>
    [Flags]
    public enum ViewOptions
    {
        None = 0,
        /// <summary>Clear the console before each result, so that it shows the latest one only.</summary>
        Cls = 1,
    }

    /// <summary>Parameters that commands of several kinds share.</summary>
    public static class StockParameters
    {
        public static CommandParameter TypedValue(this CommandBase commandBase) =>
            commandBase.AddParameter("typedValue", $"[[{TypeCode(commandBase)}]]<value> | [[{TypeCode(commandBase)}[]]]{{<value>,...}}");

        public static CommandParameter TypeCode(this CommandBase commandBase) =>
            commandBase.AddParameter("typeCode", string.Join("|", Enum.GetNames<TypeCode>()));

        public static CommandParameter XmlQualifiedName(this CommandBase commandBase) =>
            commandBase.AddParameter("xmlQualifiedName", "[<namespace>:]<name>");
    }

    public static class CommandLineApplicationUtilities
    {
        /// <summary>An application with the common settings: help option, response files, suggestions.</summary>
        public static CommandLineApplication CreateCommon(string name)
        {
            var application = new CommandLineApplication
            {
                Name = name,
                ResponseFileHandling = ResponseFileHandling.ParseArgsAsSpaceSeparated,
                MakeSuggestionsInErrorMessage = true,
                OptionsComparison = ProgramOptions.StringComparison,
                UsePagerForHelpText = false,
            };
            application.HelpOption("-?|-h|--help", true);
            return application;
        }

        /// <summary>Runs the root command with the arguments; returns the exit code of the program.</summary>
        public static int Main(this CommandLineApplication application, CommandBase rootCommand, string[] args)
        {
            var root = (CommonRootCommand)rootCommand;
            try
            {
                return root.Run(args);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                root.ReportError(exception);
                return 1;
            }
        }

        public static string ValueNotNull(this CommandOption option) =>
            option.Value() ?? throw new FormatException($"The option '{option.LongName ?? option.ShortName}' requires a value.");

        public static string ValueNotNull(this CommandArgument argument) =>
            argument.Value ?? throw new FormatException($"The argument '{argument.Name}' requires a value.");

        public static List<string> ValuesNotNull(this CommandOption option) => option.Values.Select(v => v ?? "").ToList();

        public static CommandOption OptionNotNull(this CommandLineApplication application, string template,
            string description, CommandOptionType optionType) =>
            application.Option(template, description, optionType);

        /// <summary>Shows the name and version of the program.</summary>
        public static void ShowPlacard(this CommandLineApplication application)
        {
            var assembly = Assembly.GetEntryAssembly();
            var root = application;
            while (root.Parent is not null)
                root = root.Parent;
            System.Console.Out.WriteLine($"{root.Name} {assembly?.GetName().Version}");
        }
    }
}

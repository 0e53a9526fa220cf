// Stand-in for the SDK's command-line framework: the subcommands that commands attach (!repeat, !wait, sustain, licence info).
using System.Globalization;
using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.ComponentModel;

namespace OpcLabs.CommandLine.Commands
{
    /// <summary>"!repeat [count]": executes the parent action the given number of times (default: until Ctrl+C).</summary>
    public sealed class RepeatCommand : CommonCommandBase
    {
        private int _count;

        private RepeatCommand(CommandLineApplication application, ActionCommand parentCommand)
            : base(application, parentCommand, parentCommand.ServiceProvider)
        {
            application.Description = "Repeat the action of the parent command";
        }

        public static void AddToParent(CommandBase parentCommand) =>
            parentCommand.AddCommand("!repeat", app => new RepeatCommand(app, (ActionCommand)parentCommand));

        protected override void Reset(CommandBase? parentCommand)
        {
            base.Reset(parentCommand);
            AddArgument("count", "Number of repetitions, or Infinite (the default)",
                (_, _) => _count = -1,
                (_, argument) => _count = string.Equals(argument.Value, "Infinite", StringComparison.OrdinalIgnoreCase)
                    ? -1
                    : int.Parse(argument.ValueNotNull(), CultureInfo.InvariantCulture));
        }

        protected override bool ExecuteCommand()
        {
            var parent = (ActionCommand)ParentCommand!;
            using var cancellation = new CancellationTokenSource();
            using var registration = Internal.UserInput.RegisterCancellation(cancellation);
            var succeeded = true;
            for (var i = 0; (_count < 0 || i < _count) && !cancellation.IsCancellationRequested; i++)
                succeeded &= parent.ExecuteCommandInternal() == 0;
            return succeeded;
        }
    }

    /// <summary>"!wait &lt;timeSpan&gt;": runs the parent action for the given time span ("Infinite": until stopped).</summary>
    public sealed class WaitCommand : CommonCommandBase
    {
        private WaitCommand(CommandLineApplication application, ActionCommand parentCommand)
            : base(application, parentCommand, parentCommand.ServiceProvider)
        {
            application.Description = "Run the action of the parent command for the specified time span";
        }

        public static void AddToParent(ActionCommand parentCommand) =>
            parentCommand.AddCommand("!wait", app => new WaitCommand(app, parentCommand));

        protected override void Reset(CommandBase? parentCommand)
        {
            base.Reset(parentCommand);
            AddArgument("timeSpan", "Time span as [d.]hh:mm[:ss[.fff]], or Infinite",
                (_, _) => throw new FormatException("The time span to wait must be specified."),
                (_, argument) => ((ActionCommand)ParentCommand!).ExecutionTimeSpan =
                    string.Equals(argument.Value, "Infinite", StringComparison.OrdinalIgnoreCase)
                        ? Timeout.InfiniteTimeSpan
                        : TimeSpan.Parse(argument.ValueNotNull(), CultureInfo.InvariantCulture));
        }

        protected override int RunCommand() => ((ActionCommand)ParentCommand!).RunCommandInternal();
    }

    /// <summary>"sustain": runs the parent action until the user stops it, also in an interactive session.</summary>
    public sealed class SustainCommand : CommonCommandBase
    {
        private SustainCommand(CommandLineApplication application, ActionCommand parentCommand)
            : base(application, parentCommand, parentCommand.ServiceProvider)
        {
            application.Description = "Keep the action of the parent command running until stopped";
        }

        public static void AddToParent(ActionCommand parentCommand) =>
            parentCommand.AddCommand("sustain", app => new SustainCommand(app, parentCommand));

        protected override int RunCommand()
        {
            var parent = (ActionCommand)ParentCommand!;
            parent.Sustained = true;
            return parent.RunCommandInternal();
        }
    }

    /// <summary>Shows what licences the program has registered and found.</summary>
    public sealed class LicenseInfoProviderCommand : CommonCommandBase
    {
        private LicenseInfoProviderCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(application, parentCommand, parentCommand.ServiceProvider)
        {
            application.Description = "Show licensing information";
        }

        public static void AddToParent(CommandBase parentCommand) =>
            parentCommand.AddCommand("licenseInfo|li", app => new LicenseInfoProviderCommand(app, parentCommand));

        protected override bool ExecuteCommand()
        {
            SetResultObject(LicensingManagement.Instance.GetLicenseStateText());
            return true;
        }
    }
}

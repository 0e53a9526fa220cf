// Stand-in for the SDK's command-line framework: the command over a PKI application store group (selects one of its stores).
using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Security.Cryptography.PkiCertificates;
using OpcLabs.CommandLine.Commands.PkiStore;

namespace OpcLabs.CommandLine.Commands.PkiApplicationStoreGroup
{
    /// <summary>
    /// The store group is the target; each store kind is a subcommand ("own", "issuers", "serverTrusted", "clientTrusted",
    /// "rejected") that works on that store.
    /// </summary>
    public sealed class PkiApplicationStoreGroupCommand : TargetObjectCommand<IPkiApplicationStoreGroup>
    {
        public PkiApplicationStoreGroupCommand(CommandLineApplication application,
            Func<CommandBase, IPkiApplicationStoreGroup> getApplicationStoreGroup, CommandBase parentCommand)
            : base(application, getApplicationStoreGroup, parentCommand)
        {
            application.Description = "Work with the PKI certificate stores of the application";
        }

        public static void AddToParent(CommandBase parentCommand, Func<CommandBase, IPkiApplicationStoreGroup> getApplicationStoreGroup) =>
            parentCommand.AddCommand("pkiApplicationStoreGroup",
                app => new PkiApplicationStoreGroupCommand(app, getApplicationStoreGroup, parentCommand));

        public override string GetPromptName() => "pkiApplicationStoreGroup";

        protected override IEnumerable<string>? GetEnterMessageParts() => new[] { "PKI application store group: ", $"{Target}" };

        protected override void Reset(CommandBase? parentCommand)
        {
            base.Reset(parentCommand);
            foreach (var kind in Enum.GetValues<PkiApplicationStoreKind>())
            {
                var name = kind.ToString();
                AddCommand(char.ToLowerInvariant(name[0]) + name[1..], app =>
                {
                    app.Description = $"Work with certificates and CRLs in the {name} store of the group";
                    _ = new PkiStoreCommand(app, _ => Target.GetStoreInfo(kind), this);
                });
            }
        }
    }
}

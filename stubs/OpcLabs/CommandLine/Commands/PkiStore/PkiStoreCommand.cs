// Stand-in for the SDK's command-line framework: the command over one PKI store (lists its certificates and CRLs).
using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Security.Cryptography.PkiCertificates;

namespace OpcLabs.CommandLine.Commands.PkiStore
{
    /// <summary>The store is the target, obtained when first used (after the options that select it were parsed).</summary>
    public sealed class PkiStoreCommand : TargetObjectCommand<PkiStoreInfo>
    {
        public PkiStoreCommand(CommandLineApplication application, Func<CommandBase, PkiStoreInfo> getStoreInfo, CommandBase parentCommand)
            : base(application, getStoreInfo, parentCommand)
        {
            application.Description ??= "Work with certificates and CRLs in the PKI store";
        }

        public override string GetPromptName() => "pkiStore";

        /// <summary>Each run on a path through this command gets the store anew, from the group that the run selects.</summary>
        internal override void Prepare() => ResetTarget();

        protected override IEnumerable<string>? GetEnterMessageParts() => new[]
        {
            "PKI store: ", $"{Target}", $" ({Target.GetCertificates().Count} certificate(s), {Target.GetCrls().Count} CRL(s))",
        };

        protected override void Reset(CommandBase? parentCommand)
        {
            base.Reset(parentCommand);
            AddCommand("listCertificates|lc", app => new ListCommand(app, this, "List the certificates in the store",
                store => store.GetCertificates().Select(c => new PkiCertificateInfo(c)).ToList(), "Certificates"));
            AddCommand("listCrls|lcrl", app => new ListCommand(app, this, "List the certificate revocation lists in the store",
                store => store.GetCrls(), "CRLs"));
        }

        private sealed class ListCommand : ActionCommand
        {
            private readonly Func<PkiStoreInfo, object> _list;
            private readonly string _resultName;

            public ListCommand(CommandLineApplication application, PkiStoreCommand parentCommand, string description,
                Func<PkiStoreInfo, object> list, string resultName)
                : base(application, parentCommand)
            {
                (_list, _resultName) = (list, resultName);
                application.Description = description;
            }

            protected override bool ExecuteCommand()
            {
                SetResultObject(_list(((PkiStoreCommand)ParentCommand!).Target), _resultName);
                return true;
            }
        }
    }
}

using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Utilities.Internal;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.CommandLine.Commands.PkiApplicationStoreGroup;
using OpcLabs.EasyOpc.UA.Administration.Internal;

namespace OpcCmd.Commands.UAAdministration.Pki
{
    /// <summary>
    /// Picks one application store group from the options, then chains into the store group command
    /// that works on it.
    /// </summary>
    internal class ApplicationStoreGroupCommand : CommandBase
    {
        #region Private fields

        private OpcLabs.BaseLib.Security.Cryptography.PkiCertificates.IPkiApplicationStoreGroup _pkiApplicationStoreGroup;
        private UAApplicationStoreGroupPlacement _placement = UAApplicationStoreGroupPlacement.Application;
        private bool _placementGiven;
        private bool _legacy;
        private string _directory;

        #endregion

        #region Public methods

        public ApplicationStoreGroupCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(application.PassThroughNonNull(), parentCommand,
                serviceProvider: Always.PassThroughNonNull(parentCommand).ServiceProvider)
        {
            application.Description = "Access PKI certificate stores for an application";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            parentCommand.RequiresNotNull(nameof(parentCommand));

            parentCommand.AddCommand("applicationStoreGroup|asg", app => { new ApplicationStoreGroupCommand(app, parentCommand); });
        }

        #endregion

        #region Protected methods

        /// <inheritdoc/>
        protected override void BeforeRun()
        {
            base.BeforeRun();

            var pkiAdministration = ((PkiAdministrationCommand)ParentCommand).Target;
            var numTerms = 0;

            // The placement starts as Application; unless it is set to the default enum value, it
            // counts as one term when it is given, or when no directory is given.
            if (_placement != default && (_placementGiven || string.IsNullOrEmpty(_directory)))
            {
                numTerms++;
                _pkiApplicationStoreGroup = pkiAdministration.GetStandardApplicationStoreGroup(_placement);
            }

            // A directory also counts as a term.
            if (!string.IsNullOrEmpty(_directory))
            {
                numTerms++;
                _pkiApplicationStoreGroup = pkiAdministration.GetDirectoryApplicationStoreGroup(_directory, _legacy);
            }

            // Both checks run after the choices so that the error tells apart "none given" from
            // "more than one given".
            if (_pkiApplicationStoreGroup == null)
                throw new CommandParsingException(Application, "The PKI application store group must be given.");

            // A placement and a directory both given make two terms and are rejected here.
            if (numTerms > 1)
                throw new CommandParsingException(Application, "No more than one option specifying the PKI application store group must be given.");
        }

        /// <inheritdoc/>
        protected override void Initialize()
        {
            base.Initialize();

            // The delegate reads the field when it is called, so it sees the group chosen in
            // BeforeRun.
            ChainedCommand = new PkiApplicationStoreGroupCommand(Application,
                _ => _pkiApplicationStoreGroup, this);
        }

        /// <inheritdoc/>
        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            AddOption("--directory|-d <directoryPath>", "Directory path of the application store group",
                (_, option) => _directory = option.ValueNotNull());

            var uaApplicationStoreGroupPlacement = AddParameter("uaApplicationStoreGroupPlacement",
                EnumUtilities.NameChoiceSyntaxString(typeof(UAApplicationStoreGroupPlacement)));
            AddOption($"--placement|-p {uaApplicationStoreGroupPlacement.ToString()}",
                $"The placement of the standard application store group (default {_placement})",
                (_, option) =>
                {
                    _placement = ParseEnum<UAApplicationStoreGroupPlacement>(option.ValueNotNull());
                    _placementGiven = true;
                });

            // Having the option at all sets legacy; --legacy only applies together with
            // --directory.
            AddOption("--legacy|-l", "Use legacy directory layout",
                CommandOptionType.SingleOrNoValue, (_, option) => _legacy = option.HasValue());
        }

        #endregion
    }
}

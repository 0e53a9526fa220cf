// Stand-in for the SDK's standard node ids (namespace 0, names as in the OPC UA NodeIds.csv) and their name table.
using System.Reflection;

namespace OpcLabs.EasyOpc.UA.AddressSpace.Standard;

// In all these classes each property returns a new UANodeId, so callers may change what they get.

/// <summary>Standard Object nodes.</summary>
public static class UAObjectIds
{
    public static UANodeId ModellingRule_Mandatory => new(78);
    public static UANodeId ModellingRule_Optional => new(80);
    public static UANodeId ModellingRule_ExposesItsArray => new(83);
    public static UANodeId RootFolder => new(84);
    public static UANodeId ObjectsFolder => new(85);
    public static UANodeId TypesFolder => new(86);
    public static UANodeId ViewsFolder => new(87);
    public static UANodeId ObjectTypesFolder => new(88);
    public static UANodeId VariableTypesFolder => new(89);
    public static UANodeId DataTypesFolder => new(90);
    public static UANodeId ReferenceTypesFolder => new(91);
    public static UANodeId XmlSchema_TypeSystem => new(92);
    public static UANodeId OPCBinarySchema_TypeSystem => new(93);
    public static UANodeId EventTypesFolder => new(3048);
    public static UANodeId Server => new(2253);
    public static UANodeId FileSystem => new(16314);
    public static UANodeId Server_ServerCapabilities => new(2268);
    public static UANodeId Server_ServerCapabilities_ModellingRules => new(2996);
    public static UANodeId Server_ServerCapabilities_AggregateFunctions => new(2997);
    public static UANodeId Server_ServerCapabilities_OperationLimits => new(11704);
    public static UANodeId Server_ServerDiagnostics => new(2274);
    public static UANodeId Server_ServerDiagnostics_SessionsDiagnosticsSummary => new(3706);
    public static UANodeId Server_VendorServerInfo => new(2295);
    public static UANodeId Server_ServerRedundancy => new(2296);
    public static UANodeId Server_Namespaces => new(11715);
    public static UANodeId Server_ServerConfiguration => new(12637);
    public static UANodeId Server_ServerConfiguration_CertificateGroups => new(14053);
    public static UANodeId Server_ServerConfiguration_CertificateGroups_DefaultApplicationGroup => new(14156);
    public static UANodeId Server_ServerConfiguration_CertificateGroups_DefaultHttpsGroup => new(14088);
    public static UANodeId Server_ServerConfiguration_CertificateGroups_DefaultUserTokenGroup => new(14122);
    public static UANodeId HistoryServerCapabilities => new(11192);
    public static UANodeId PublishSubscribe => new(14443);
    public static UANodeId PublishSubscribe_SecurityGroups => new(15443);
}

/// <summary>Standard Variable nodes.</summary>
public static class UAVariableIds
{
    public static UANodeId Server_ServerArray => new(2254);
    public static UANodeId Server_NamespaceArray => new(2255);
    public static UANodeId Server_ServerStatus => new(2256);
    public static UANodeId Server_ServerStatus_StartTime => new(2257);
    public static UANodeId Server_ServerStatus_CurrentTime => new(2258);
    public static UANodeId Server_ServerStatus_State => new(2259);
    public static UANodeId Server_ServerStatus_BuildInfo => new(2260);
    public static UANodeId Server_ServerStatus_BuildInfo_ProductName => new(2261);
    public static UANodeId Server_ServerStatus_BuildInfo_ProductUri => new(2262);
    public static UANodeId Server_ServerStatus_BuildInfo_ManufacturerName => new(2263);
    public static UANodeId Server_ServerStatus_BuildInfo_SoftwareVersion => new(2264);
    public static UANodeId Server_ServerStatus_BuildInfo_BuildNumber => new(2265);
    public static UANodeId Server_ServerStatus_BuildInfo_BuildDate => new(2266);
    public static UANodeId Server_ServerStatus_SecondsTillShutdown => new(2992);
    public static UANodeId Server_ServerStatus_ShutdownReason => new(2993);
    public static UANodeId Server_ServiceLevel => new(2267);
    public static UANodeId Server_Auditing => new(2994);
    public static UANodeId Server_EstimatedReturnTime => new(12885);
    public static UANodeId Server_ServerCapabilities_ServerProfileArray => new(2269);
    public static UANodeId Server_ServerCapabilities_LocaleIdArray => new(2271);
    public static UANodeId Server_ServerCapabilities_MinSupportedSampleRate => new(2272);
    public static UANodeId Server_ServerCapabilities_MaxBrowseContinuationPoints => new(2735);
    public static UANodeId Server_ServerCapabilities_MaxArrayLength => new(11702);
    public static UANodeId Server_ServerCapabilities_MaxStringLength => new(11703);
    public static UANodeId Server_ServerCapabilities_MaxByteStringLength => new(12911);
    public static UANodeId Server_ServerCapabilities_OperationLimits_MaxNodesPerRead => new(11705);
    public static UANodeId Server_ServerCapabilities_OperationLimits_MaxNodesPerWrite => new(11707);
    public static UANodeId Server_ServerCapabilities_OperationLimits_MaxNodesPerMethodCall => new(11709);
    public static UANodeId Server_ServerCapabilities_OperationLimits_MaxNodesPerBrowse => new(11710);
    public static UANodeId Server_ServerDiagnostics_ServerDiagnosticsSummary => new(2275);
    public static UANodeId Server_ServerDiagnostics_ServerDiagnosticsSummary_CurrentSessionCount => new(2277);
    public static UANodeId Server_ServerDiagnostics_ServerDiagnosticsSummary_CumulatedSessionCount => new(2278);
    public static UANodeId Server_ServerDiagnostics_ServerDiagnosticsSummary_CurrentSubscriptionCount => new(2285);
    public static UANodeId Server_ServerDiagnostics_ServerDiagnosticsSummary_CumulatedSubscriptionCount => new(2286);
    public static UANodeId Server_ServerDiagnostics_SamplingIntervalDiagnosticsArray => new(2289);
    public static UANodeId Server_ServerDiagnostics_SubscriptionDiagnosticsArray => new(2290);
    public static UANodeId Server_ServerDiagnostics_EnabledFlag => new(2294);
    public static UANodeId Server_ServerRedundancy_RedundancySupport => new(3709);
    public static UANodeId Server_ServerRedundancy_CurrentServerId => new(11312);
    public static UANodeId Server_ServerRedundancy_RedundantServerArray => new(11313);
    public static UANodeId Server_ServerRedundancy_ServerUriArray => new(11314);
    public static UANodeId FileType_Size => new(11576);
    public static UANodeId FileType_Writable => new(12686);
    public static UANodeId FileType_UserWritable => new(12687);
    public static UANodeId FileType_OpenCount => new(11579);
    public static UANodeId FileType_MimeType => new(13341);
    public static UANodeId ServerState_EnumStrings => new(7612);
}

/// <summary>Standard Method nodes.</summary>
public static class UAMethodIds
{
    public static UANodeId Server_GetMonitoredItems => new(11492);
    public static UANodeId Server_ResendData => new(12873);
    public static UANodeId Server_SetSubscriptionDurable => new(12749);
    public static UANodeId Server_RequestServerStateChange => new(12886);
    public static UANodeId Server_ServerConfiguration_UpdateCertificate => new(13737);
    public static UANodeId Server_ServerConfiguration_ApplyChanges => new(12740);
    public static UANodeId Server_ServerConfiguration_CreateSigningRequest => new(12737);
    public static UANodeId Server_ServerConfiguration_GetRejectedList => new(12777);
    public static UANodeId FileType_Open => new(11580);
    public static UANodeId FileType_Close => new(11583);
    public static UANodeId FileType_Read => new(11585);
    public static UANodeId FileType_Write => new(11588);
    public static UANodeId FileType_GetPosition => new(11590);
    public static UANodeId FileType_SetPosition => new(11593);
    public static UANodeId FileDirectoryType_CreateDirectory => new(13387);
    public static UANodeId FileDirectoryType_CreateFile => new(13390);
    public static UANodeId FileDirectoryType_DeleteFileSystemObject => new(13393);
    public static UANodeId FileDirectoryType_MoveOrCopy => new(13395);
    public static UANodeId ConditionType_Enable => new(9027);
    public static UANodeId ConditionType_Disable => new(9028);
    public static UANodeId ConditionType_AddComment => new(9029);
    public static UANodeId ConditionType_ConditionRefresh => new(3875);
    public static UANodeId AcknowledgeableConditionType_Acknowledge => new(9111);
    public static UANodeId AcknowledgeableConditionType_Confirm => new(9113);
    public static UANodeId PublishSubscribe_GetSecurityKeys => new(15215);
    public static UANodeId PublishSubscribe_GetSecurityGroup => new(15440);
    public static UANodeId PublishSubscribe_SecurityGroups_AddSecurityGroup => new(15444);
}

/// <summary>Standard ObjectType nodes.</summary>
public static class UAObjectTypeIds
{
    public static UANodeId BaseObjectType => new(58);
    public static UANodeId FolderType => new(61);
    public static UANodeId DataTypeSystemType => new(75);
    public static UANodeId DataTypeEncodingType => new(76);
    public static UANodeId ModellingRuleType => new(77);
    public static UANodeId ServerType => new(2004);
    public static UANodeId ServerCapabilitiesType => new(2013);
    public static UANodeId ServerDiagnosticsType => new(2020);
    public static UANodeId SessionsDiagnosticsSummaryType => new(2026);
    public static UANodeId SessionDiagnosticsObjectType => new(2029);
    public static UANodeId VendorServerInfoType => new(2033);
    public static UANodeId ServerRedundancyType => new(2034);
    public static UANodeId TransparentRedundancyType => new(2036);
    public static UANodeId NonTransparentRedundancyType => new(2039);
    public static UANodeId NonTransparentNetworkRedundancyType => new(11945);
    public static UANodeId OperationLimitsType => new(11564);
    public static UANodeId FileType => new(11575);
    public static UANodeId AddressSpaceFileType => new(11595);
    public static UANodeId NamespaceMetadataType => new(11616);
    public static UANodeId NamespacesType => new(11645);
    public static UANodeId FileDirectoryType => new(13353);
    public static UANodeId BaseEventType => new(2041);
    public static UANodeId AuditEventType => new(2052);
    public static UANodeId SystemEventType => new(2130);
    public static UANodeId BaseModelChangeEventType => new(2132);
    public static UANodeId GeneralModelChangeEventType => new(2133);
    public static UANodeId SemanticChangeEventType => new(2738);
    public static UANodeId StateMachineType => new(2299);
    public static UANodeId FiniteStateMachineType => new(2771);
    public static UANodeId ConditionType => new(2782);
    public static UANodeId AcknowledgeableConditionType => new(2881);
    public static UANodeId AlarmConditionType => new(2915);
    public static UANodeId HistoricalDataConfigurationType => new(2318);
    public static UANodeId AggregateFunctionType => new(2340);
    public static UANodeId BaseInterfaceType => new(17602);
    public static UANodeId ServerConfigurationType => new(12581);
    public static UANodeId CertificateGroupType => new(12555);
    public static UANodeId CertificateGroupFolderType => new(13813);
    public static UANodeId TrustListType => new(12522);
    public static UANodeId CertificateType => new(12556);
    public static UANodeId ApplicationCertificateType => new(12557);
    public static UANodeId HttpsCertificateType => new(12558);
    public static UANodeId RsaMinApplicationCertificateType => new(12559);
    public static UANodeId RsaSha256ApplicationCertificateType => new(12560);
    public static UANodeId UserCredentialCertificateType => new(15181);
    public static UANodeId EccApplicationCertificateType => new(23537);
    public static UANodeId EccNistP256ApplicationCertificateType => new(23538);
    public static UANodeId EccNistP384ApplicationCertificateType => new(23539);
    public static UANodeId EccBrainpoolP256r1ApplicationCertificateType => new(23540);
    public static UANodeId EccBrainpoolP384r1ApplicationCertificateType => new(23541);
    public static UANodeId EccCurve25519ApplicationCertificateType => new(23542);
    public static UANodeId EccCurve448ApplicationCertificateType => new(23543);
    public static UANodeId PublishSubscribeType => new(14416);
    public static UANodeId PubSubKeyServiceType => new(15906);
    public static UANodeId PubSubConnectionType => new(14209);
    public static UANodeId WriterGroupType => new(17725);
    public static UANodeId ReaderGroupType => new(17999);
    public static UANodeId DataSetWriterType => new(15298);
    public static UANodeId DataSetReaderType => new(15306);
    public static UANodeId PublishedDataSetType => new(14509);
    public static UANodeId SecurityGroupFolderType => new(15452);
    public static UANodeId SecurityGroupType => new(15471);
}

/// <summary>Standard VariableType nodes.</summary>
public static class UAVariableTypeIds
{
    public static UANodeId BaseVariableType => new(62);
    public static UANodeId BaseDataVariableType => new(63);
    public static UANodeId PropertyType => new(68);
    public static UANodeId DataTypeDescriptionType => new(69);
    public static UANodeId DataTypeDictionaryType => new(72);
    public static UANodeId ServerVendorCapabilityType => new(2137);
    public static UANodeId ServerStatusType => new(2138);
    public static UANodeId BuildInfoType => new(3051);
    public static UANodeId ServerDiagnosticsSummaryType => new(2150);
    public static UANodeId SamplingIntervalDiagnosticsArrayType => new(2164);
    public static UANodeId SubscriptionDiagnosticsArrayType => new(2171);
    public static UANodeId SessionDiagnosticsArrayType => new(2196);
    public static UANodeId DataItemType => new(2365);
    public static UANodeId AnalogItemType => new(2368);
    public static UANodeId DiscreteItemType => new(2372);
    public static UANodeId TwoStateDiscreteType => new(2373);
    public static UANodeId MultiStateDiscreteType => new(2376);
    public static UANodeId MultiStateValueDiscreteType => new(11238);
    public static UANodeId ArrayItemType => new(12021);
    public static UANodeId StateVariableType => new(2755);
    public static UANodeId FiniteStateVariableType => new(2760);
    public static UANodeId TwoStateVariableType => new(8995);
    public static UANodeId ConditionVariableType => new(9002);
    public static UANodeId OptionSetType => new(11487);
}

/// <summary>Standard ReferenceType nodes.</summary>
public static class UAReferenceTypeIds
{
    public static UANodeId References => new(31);
    public static UANodeId NonHierarchicalReferences => new(32);
    public static UANodeId HierarchicalReferences => new(33);
    public static UANodeId HasChild => new(34);
    public static UANodeId Organizes => new(35);
    public static UANodeId HasEventSource => new(36);
    public static UANodeId HasModellingRule => new(37);
    public static UANodeId HasEncoding => new(38);
    public static UANodeId HasDescription => new(39);
    public static UANodeId HasTypeDefinition => new(40);
    public static UANodeId GeneratesEvent => new(41);
    public static UANodeId Aggregates => new(44);
    public static UANodeId HasSubtype => new(45);
    public static UANodeId HasProperty => new(46);
    public static UANodeId HasComponent => new(47);
    public static UANodeId HasNotifier => new(48);
    public static UANodeId HasOrderedComponent => new(49);
    public static UANodeId FromState => new(51);
    public static UANodeId ToState => new(52);
    public static UANodeId HasCause => new(53);
    public static UANodeId HasEffect => new(54);
    public static UANodeId HasHistoricalConfiguration => new(56);
    public static UANodeId HasSubStateMachine => new(117);
    public static UANodeId AlwaysGeneratesEvent => new(3065);
    public static UANodeId HasTrueSubState => new(9004);
    public static UANodeId HasFalseSubState => new(9005);
    public static UANodeId HasCondition => new(9006);
    public static UANodeId HasPubSubConnection => new(14476);
    public static UANodeId DataSetToWriter => new(14936);
    public static UANodeId HasDataSetWriter => new(15296);
    public static UANodeId HasDataSetReader => new(15297);
    public static UANodeId HasWriterGroup => new(18804);
    public static UANodeId HasReaderGroup => new(18805);
    public static UANodeId HasInterface => new(17603);
    public static UANodeId HasAddIn => new(17604);
}

/// <summary>Standard DataType (incl. the built-in types) nodes.</summary>
public static class UADataTypeIds
{
    public static UANodeId Boolean => new(1);
    public static UANodeId SByte => new(2);
    public static UANodeId Byte => new(3);
    public static UANodeId Int16 => new(4);
    public static UANodeId UInt16 => new(5);
    public static UANodeId Int32 => new(6);
    public static UANodeId UInt32 => new(7);
    public static UANodeId Int64 => new(8);
    public static UANodeId UInt64 => new(9);
    public static UANodeId Float => new(10);
    public static UANodeId Double => new(11);
    public static UANodeId String => new(12);
    public static UANodeId DateTime => new(13);
    public static UANodeId Guid => new(14);
    public static UANodeId ByteString => new(15);
    public static UANodeId XmlElement => new(16);
    public static UANodeId NodeId => new(17);
    public static UANodeId ExpandedNodeId => new(18);
    public static UANodeId StatusCode => new(19);
    public static UANodeId QualifiedName => new(20);
    public static UANodeId LocalizedText => new(21);
    public static UANodeId Structure => new(22);
    public static UANodeId DataValue => new(23);
    public static UANodeId BaseDataType => new(24);
    public static UANodeId DiagnosticInfo => new(25);
    public static UANodeId Number => new(26);
    public static UANodeId Integer => new(27);
    public static UANodeId UInteger => new(28);
    public static UANodeId Enumeration => new(29);
    public static UANodeId Image => new(30);
    public static UANodeId Decimal => new(50);
    public static UANodeId DataTypeDefinition => new(97);
    public static UANodeId StructureDefinition => new(99);
    public static UANodeId EnumDefinition => new(100);
    public static UANodeId IdType => new(256);
    public static UANodeId NodeClass => new(257);
    public static UANodeId Duration => new(290);
    public static UANodeId NumericRange => new(291);
    public static UANodeId UtcTime => new(294);
    public static UANodeId LocaleId => new(295);
    public static UANodeId Argument => new(296);
    public static UANodeId MessageSecurityMode => new(302);
    public static UANodeId UserTokenType => new(303);
    public static UANodeId UserTokenPolicy => new(304);
    public static UANodeId ApplicationType => new(307);
    public static UANodeId ApplicationDescription => new(308);
    public static UANodeId EndpointDescription => new(312);
    public static UANodeId BuildInfo => new(338);
    public static UANodeId BrowseDirection => new(510);
    public static UANodeId TimestampsToReturn => new(625);
    public static UANodeId MonitoringMode => new(716);
    public static UANodeId RedundancySupport => new(851);
    public static UANodeId ServerState => new(852);
    public static UANodeId ServerDiagnosticsSummaryDataType => new(859);
    public static UANodeId ServerStatusDataType => new(862);
    public static UANodeId Range => new(884);
    public static UANodeId EUInformation => new(887);
    public static UANodeId EnumValueType => new(7594);
    public static UANodeId TimeZoneDataType => new(8912);
    public static UANodeId OpenFileMode => new(11939);
    public static UANodeId TrustListDataType => new(12554);
    public static UANodeId OptionSet => new(12755);
    public static UANodeId Union => new(12756);
    public static UANodeId KeyValuePair => new(14533);
}
internal static class UAStandardNodeIds
{
    private static readonly Type[] Classes = [typeof(UAObjectIds), typeof(UAVariableIds), typeof(UAMethodIds), typeof(UAObjectTypeIds),
        typeof(UAVariableTypeIds), typeof(UAReferenceTypeIds), typeof(UADataTypeIds)];

    // Browse names of the top folders, accepted as names too (the usage examples say "--NodeStandardName Objects").
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase)
        { ["Root"] = "RootFolder", ["Objects"] = "ObjectsFolder", ["Types"] = "TypesFolder", ["Views"] = "ViewsFolder" };

    /// <summary>(name, numeric id) of every standard node, in declaration order.</summary>
    public static readonly IReadOnlyList<(string Name, uint Id)> All = Classes
        .SelectMany(t => t.GetProperties(BindingFlags.Public | BindingFlags.Static).Where(p => p.PropertyType == typeof(UANodeId)))
        .Select(p => (p.Name, ((UANodeId)p.GetValue(null)!).NumericIdentifier)).ToList();

    private static readonly Dictionary<string, uint> ByName = All.ToDictionary(p => p.Name, p => p.Id);
    private static readonly Dictionary<uint, string> ByValue = All.DistinctBy(p => p.Id).ToDictionary(p => p.Id, p => p.Name);

    public static string? NameOf(uint id) => ByValue.GetValueOrDefault(id);

    /// <summary>Exact name, else the only case-insensitive match, else a folder alias; otherwise ArgumentException.</summary>
    public static uint IdOf(string name)
    {
        string key = name.Trim();
        if (ByName.TryGetValue(key, out uint id)) return id;
        var matches = All.Where(p => string.Equals(p.Name, key, StringComparison.OrdinalIgnoreCase)).ToList();
        if (matches.Count == 1) return matches[0].Id;
        return Aliases.TryGetValue(key, out var real) ? ByName[real]
            : throw new ArgumentException($"'{name}' is not a standard OPC UA node name (names as in NodeIds.csv, e.g. Server_NamespaceArray).", nameof(name));
    }
}

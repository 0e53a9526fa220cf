// Stand-in for the SDK's UAStatusCode (OPC UA status codes, Part 4/6 tables).
using System.Globalization;

namespace OpcLabs.EasyOpc.UA;

/// <summary>An OPC UA status code: severity and sub-code in the top 16 bits ("code bits"), flags in the low 16 bits (Part 4, 7.39).</summary>
public class UAStatusCode : ICloneable, IEquatable<UAStatusCode>
{
    public UAStatusCode() { }
    public UAStatusCode(uint internalValue) => InternalValue = internalValue;

    public uint InternalValue { get; set; }
    public uint CodeBits => InternalValue & 0xFFFF0000;
    public bool IsGood => (InternalValue & 0xC0000000) == 0;
    public bool IsUncertain => (InternalValue & 0xC0000000) == 0x40000000;
    public bool IsBad => (InternalValue & 0x80000000) != 0;
    public string Severity => IsBad ? "Bad" : IsUncertain ? "Uncertain" : "Good";
    public bool IsKnown => Table.ContainsKey(CodeBits);

    /// <summary>Symbol of the code bits (e.g. "BadNodeIdUnknown"), "0x........" if not in the table. Set takes a symbol (any case) or
    /// "0x" hex, keeps the low 16 bits, and throws ArgumentException for an unknown symbol.</summary>
    public string CodeBitsSymbol
    {
        get => Table.TryGetValue(CodeBits, out var e) ? e.Symbol : $"0x{CodeBits:X8}";
        set => InternalValue = CodeBitsFromSymbol(value) | (InternalValue & 0xFFFF);
    }

    public string Description => Table.TryGetValue(CodeBits, out var e) ? e.Description : $"Unknown {Severity.ToLowerInvariant()} status code.";

    public static uint CodeBitsFromSymbol(string symbol)
    {
        string s = (symbol ?? throw new ArgumentNullException(nameof(symbol))).Trim();
        if (BySymbol.TryGetValue(s, out uint bits)) return bits;
        if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase) && uint.TryParse(s.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint hex))
            return hex & 0xFFFF0000;
        throw new ArgumentException($"'{symbol}' is not a known OPC UA status code symbol (e.g. BadNodeIdUnknown, GoodClamped).", nameof(symbol));
    }

    /// <summary>Names of the flags in the low 16 bits (StructureChanged, SemanticsChanged, and with DataValue info: limit, overflow, historian bits).</summary>
    public IEnumerable<string> FlagNames
    {
        get
        {
            uint v = InternalValue, infoType = (v >> 10) & 3, limit = (v >> 8) & 3, source = v & 3;
            if ((v & 0x8000) != 0) yield return "StructureChanged";
            if ((v & 0x4000) != 0) yield return "SemanticsChanged";
            if (infoType != 1) { if ((v & 0xFFF) != 0) yield return $"InfoBits=0x{v & 0xFFF:X3}"; yield break; }
            if (limit != 0) yield return limit == 1 ? "LimitLow" : limit == 2 ? "LimitHigh" : "LimitConstant";
            if ((v & 0x80) != 0) yield return "Overflow";
            if (source != 0) yield return source == 1 ? "Calculated" : source == 2 ? "Interpolated" : "HistorianReserved";
            if ((v & 4) != 0) yield return "Partial";
            if ((v & 8) != 0) yield return "ExtraData";
            if ((v & 16) != 0) yield return "MultiValue";
        }
    }

    /// <summary>The symbol (or severity and hex code bits when unknown), then the flags in brackets, e.g. "GoodClamped [LimitHigh]".</summary>
    public override string ToString()
    {
        string text = IsKnown ? CodeBitsSymbol : $"{Severity} (code bits 0x{CodeBits:X8})", flags = string.Join(", ", FlagNames);
        return flags == "" ? text : $"{text} [{flags}]";
    }

    public object Clone() => new UAStatusCode(InternalValue);
    public bool Equals(UAStatusCode? other) => other is not null && other.InternalValue == InternalValue;
    public override bool Equals(object? obj) => Equals(obj as UAStatusCode);
    public override int GetHashCode() => InternalValue.GetHashCode();

    private static readonly Dictionary<uint, (string Symbol, string Description)> Table = StatusCodeTable.Rows.ToDictionary(r => r.Code, r => (r.Symbol, r.Description));
    private static readonly Dictionary<string, uint> BySymbol = StatusCodeTable.Rows.ToDictionary(r => r.Symbol, r => r.Code, StringComparer.OrdinalIgnoreCase);
}

/// <summary>The OPC UA StatusCode table (StatusCode.csv): one row per code, "code-bits-hex symbol description".</summary>
internal static class StatusCodeTable
{
    public static readonly (string Symbol, uint Code, string Description)[] Rows = Text.Split('\n', StringSplitOptions.RemoveEmptyEntries)
        .Select(line => line.Trim().Split(' ', 3))
        .Select(f => (f[1], uint.Parse(f[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture), f[2])).ToArray();

    private const string Text = """
00000000 Good The operation succeeded.
40000000 Uncertain The operation was uncertain.
80000000 Bad The operation failed.
80010000 BadUnexpectedError An unexpected error occurred.
80020000 BadInternalError An internal error occurred as a result of a programming or configuration error.
80030000 BadOutOfMemory Not enough memory to complete the operation.
80040000 BadResourceUnavailable An operating system resource is not available.
80050000 BadCommunicationError A low level communication error occurred.
80060000 BadEncodingError Encoding halted because of invalid data in the objects being serialized.
80070000 BadDecodingError Decoding halted because of invalid data in the stream.
80080000 BadEncodingLimitsExceeded The message encoding/decoding limits imposed by the stack have been exceeded.
80B80000 BadRequestTooLarge The request message size exceeds limits set by the server.
80B90000 BadResponseTooLarge The response message size exceeds limits set by the client.
80090000 BadUnknownResponse An unrecognized response was received from the server.
800A0000 BadTimeout The operation timed out.
800B0000 BadServiceUnsupported The server does not support the requested service.
800C0000 BadShutdown The operation was cancelled because the application is shutting down.
800D0000 BadServerNotConnected The operation could not complete because the client is not connected to the server.
800E0000 BadServerHalted The server has stopped and cannot process any requests.
800F0000 BadNothingToDo No processing could be done because there was nothing to do.
80100000 BadTooManyOperations The request could not be processed because it specified too many operations.
80DB0000 BadTooManyMonitoredItems The request could not be processed because there are too many monitored items in the subscription.
80110000 BadDataTypeIdUnknown The extension object cannot be (de)serialized because the data type id is not recognized.
80120000 BadCertificateInvalid The certificate provided as a parameter is not valid.
80130000 BadSecurityChecksFailed An error occurred verifying security.
81140000 BadCertificatePolicyCheckFailed The certificate does not meet the requirements of the security policy.
80140000 BadCertificateTimeInvalid The certificate has expired or is not yet valid.
80150000 BadCertificateIssuerTimeInvalid An issuer certificate has expired or is not yet valid.
80160000 BadCertificateHostNameInvalid The HostName used to connect to a server does not match a HostName in the certificate.
80170000 BadCertificateUriInvalid The URI specified in the ApplicationDescription does not match the URI in the certificate.
80180000 BadCertificateUseNotAllowed The certificate may not be used for the requested operation.
80190000 BadCertificateIssuerUseNotAllowed The issuer certificate may not be used for the requested operation.
801A0000 BadCertificateUntrusted The certificate is not trusted.
801B0000 BadCertificateRevocationUnknown It was not possible to determine if the certificate has been revoked.
801C0000 BadCertificateIssuerRevocationUnknown It was not possible to determine if the issuer certificate has been revoked.
801D0000 BadCertificateRevoked The certificate has been revoked.
801E0000 BadCertificateIssuerRevoked The issuer certificate has been revoked.
810D0000 BadCertificateChainIncomplete The certificate chain is incomplete.
801F0000 BadUserAccessDenied User does not have permission to perform the requested operation.
80200000 BadIdentityTokenInvalid The user identity token is not valid.
80210000 BadIdentityTokenRejected The user identity token is valid but the server has rejected it.
80220000 BadSecureChannelIdInvalid The specified secure channel is no longer valid.
80230000 BadInvalidTimestamp The timestamp is outside the range allowed by the server.
80240000 BadNonceInvalid The nonce does appear to be not a random value or it is not the correct length.
80250000 BadSessionIdInvalid The session id is not valid.
80260000 BadSessionClosed The session was closed by the client.
80270000 BadSessionNotActivated The session cannot be used because ActivateSession has not been called.
80280000 BadSubscriptionIdInvalid The subscription id is not valid.
802A0000 BadRequestHeaderInvalid The header for the request is missing or invalid.
802B0000 BadTimestampsToReturnInvalid The timestamps to return parameter is invalid.
802C0000 BadRequestCancelledByClient The request was cancelled by the client.
80E50000 BadTooManyArguments Too many arguments were provided.
810E0000 BadLicenseExpired The server requires a license to operate in general or to perform a service or operation, but existing license is expired.
810F0000 BadLicenseLimitsExceeded The server has limits on number of allowed operations / objects, based on installed licenses, and these limits where exceeded.
81100000 BadLicenseNotAvailable The server does not have a license which is required to operate in general or to perform a service or operation.
80EE0000 BadServerTooBusy The Server does not have the resources to process the request at this time.
00EF0000 GoodPasswordChangeRequired The log-on for the user succeeded but the user is required to change the password.
002D0000 GoodSubscriptionTransferred The subscription was transferred to another session.
002E0000 GoodCompletesAsynchronously The processing will complete asynchronously.
002F0000 GoodOverload Sampling has slowed down due to resource limitations.
00300000 GoodClamped The value written was accepted but was clamped.
80310000 BadNoCommunication Communication with the data source is defined, but not established, and there is no last known value available.
80320000 BadWaitingForInitialData Waiting for the server to obtain values from the underlying data source.
80330000 BadNodeIdInvalid The syntax the node id is not valid or refers to a node that is not valid for the operation.
80340000 BadNodeIdUnknown The node id refers to a node that does not exist in the server address space.
80350000 BadAttributeIdInvalid The attribute is not supported for the specified Node.
80360000 BadIndexRangeInvalid The syntax of the index range parameter is invalid.
80370000 BadIndexRangeNoData No data exists within the range of indexes specified.
80EA0000 BadIndexRangeDataMismatch The written data does not match the IndexRange specified.
80380000 BadDataEncodingInvalid The data encoding is invalid.
80390000 BadDataEncodingUnsupported The server does not support the requested data encoding for the node.
803A0000 BadNotReadable The access level does not allow reading or subscribing to the Node.
803B0000 BadNotWritable The access level does not allow writing to the Node.
803C0000 BadOutOfRange The value was out of range.
803D0000 BadNotSupported The requested operation is not supported.
803E0000 BadNotFound A requested item was not found or a search operation ended without success.
803F0000 BadObjectDeleted The object cannot be used because it has been deleted.
80400000 BadNotImplemented Requested operation is not implemented.
80410000 BadMonitoringModeInvalid The monitoring mode is invalid.
80420000 BadMonitoredItemIdInvalid The monitoring item id does not refer to a valid monitored item.
80430000 BadMonitoredItemFilterInvalid The monitored item filter parameter is not valid.
80440000 BadMonitoredItemFilterUnsupported The server does not support the requested monitored item filter.
80450000 BadFilterNotAllowed A monitoring filter cannot be used in combination with the attribute specified.
80460000 BadStructureMissing A mandatory structured parameter was missing or null.
80470000 BadEventFilterInvalid The event filter is not valid.
80480000 BadContentFilterInvalid The content filter is not valid.
80C10000 BadFilterOperatorInvalid An unrecognized operator was provided in a filter.
80C20000 BadFilterOperatorUnsupported A valid operator was provided, but the server does not provide support for this filter operator.
80C30000 BadFilterOperandCountMismatch The number of operands provided for the filter operator was less then expected for the operand provided.
80490000 BadFilterOperandInvalid The operand used in a content filter is not valid.
80C40000 BadFilterElementInvalid The referenced element is not a valid element in the content filter.
80C50000 BadFilterLiteralInvalid The referenced literal is not a valid value.
804A0000 BadContinuationPointInvalid The continuation point provide is longer valid.
804B0000 BadNoContinuationPoints The operation could not be processed because all continuation points have been allocated.
804C0000 BadReferenceTypeIdInvalid The reference type id does not refer to a valid reference type node.
804D0000 BadBrowseDirectionInvalid The browse direction is not valid.
804E0000 BadNodeNotInView The node is not part of the view.
81120000 BadNumericOverflow The number was not accepted because of a numeric overflow.
80ED0000 BadLocaleNotSupported The locale in the requested write operation is not supported.
80F00000 BadNoValue The variable has no default value and no initial value.
804F0000 BadServerUriInvalid The ServerUri is not a valid URI.
80500000 BadServerNameMissing No ServerName was specified.
80510000 BadDiscoveryUrlMissing No DiscoveryUrl was specified.
80520000 BadSempahoreFileMissing The semaphore file specified by the client is not valid.
80530000 BadRequestTypeInvalid The security token request type is not valid.
80540000 BadSecurityModeRejected The security mode does not meet the requirements set by the server.
80550000 BadSecurityPolicyRejected The security policy does not meet the requirements set by the server.
80560000 BadTooManySessions The server has reached its maximum number of sessions.
80570000 BadUserSignatureInvalid The user token signature is missing or invalid.
80580000 BadApplicationSignatureInvalid The signature generated with the client certificate is missing or invalid.
80590000 BadNoValidCertificates The client did not provide at least one software certificate that is valid and meets the profile requirements for the server.
80C60000 BadIdentityChangeNotSupported The server does not support changing the user identity assigned to the session.
805A0000 BadRequestCancelledByRequest The request was cancelled by the client with the Cancel service.
805B0000 BadParentNodeIdInvalid The parent node id does not to refer to a valid node.
805C0000 BadReferenceNotAllowed The reference could not be created because it violates constraints imposed by the data model.
805D0000 BadNodeIdRejected The requested node id was reject because it was either invalid or server does not allow node ids to be specified by the client.
805E0000 BadNodeIdExists The requested node id is already used by another node.
805F0000 BadNodeClassInvalid The node class is not valid.
80600000 BadBrowseNameInvalid The browse name is invalid.
80610000 BadBrowseNameDuplicated The browse name is not unique among nodes that share the same relationship with the parent.
80620000 BadNodeAttributesInvalid The node attributes are not valid for the node class.
80630000 BadTypeDefinitionInvalid The type definition node id does not reference an appropriate type node.
80640000 BadSourceNodeIdInvalid The source node id does not reference a valid node.
80650000 BadTargetNodeIdInvalid The target node id does not reference a valid node.
80660000 BadDuplicateReferenceNotAllowed The reference type between the nodes is already defined.
80670000 BadInvalidSelfReference The server does not allow this type of self reference on this node.
80680000 BadReferenceLocalOnly The reference type is not valid for a reference to a remote server.
80690000 BadNoDeleteRights The server will not allow the node to be deleted.
40BC0000 UncertainReferenceNotDeleted The server was not able to delete all target references.
806A0000 BadServerIndexInvalid The server index is not valid.
806B0000 BadViewIdUnknown The view id does not refer to a valid view node.
80C90000 BadViewTimestampInvalid The view timestamp is not available or not supported.
80CA0000 BadViewParameterMismatch The view parameters are not consistent with each other.
80CB0000 BadViewVersionInvalid The view version is not available or not supported.
40C00000 UncertainNotAllNodesAvailable The list of references may not be complete because the underlying system is not available.
00BA0000 GoodResultsMayBeIncomplete The server should have followed a reference to a node in a remote server but did not. The result set may be incomplete.
80C80000 BadNotTypeDefinition The provided Nodeid was not a type definition nodeid.
406C0000 UncertainReferenceOutOfServer One of the references to follow in the relative path references to a node in the address space in another server.
806D0000 BadTooManyMatches The requested operation has too many matches to return.
806E0000 BadQueryTooComplex The requested operation requires too many resources in the server.
806F0000 BadNoMatch The requested operation has no match to return.
80700000 BadMaxAgeInvalid The max age parameter is invalid.
80E60000 BadSecurityModeInsufficient The operation is not permitted over the current secure channel.
80710000 BadHistoryOperationInvalid The history details parameter is not valid.
80720000 BadHistoryOperationUnsupported The server does not support the requested operation.
80BD0000 BadInvalidTimestampArgument The defined timestamp to return was invalid.
80730000 BadWriteNotSupported The server does not support writing the combination of value, status and timestamps provided.
80740000 BadTypeMismatch The value supplied for the attribute is not of the same type as the attribute's value.
80750000 BadMethodInvalid The method id does not refer to a method for the specified object.
80760000 BadArgumentsMissing The client did not specify all of the input arguments for the method.
81110000 BadNotExecutable The executable attribute does not allow the execution of the method.
80770000 BadTooManySubscriptions The server has reached its maximum number of subscriptions.
80780000 BadTooManyPublishRequests The server has reached the maximum number of queued publish requests.
80790000 BadNoSubscription There is no subscription available for this session.
807A0000 BadSequenceNumberUnknown The sequence number is unknown to the server.
00DF0000 GoodRetransmissionQueueNotSupported The Server does not support retransmission queue and acknowledgement of sequence numbers is not available.
807B0000 BadMessageNotAvailable The requested notification message is no longer available.
807C0000 BadInsufficientClientProfile The client of the current session does not support one or more Profiles that are necessary for the subscription.
80BF0000 BadStateNotActive The sub-state machine is not currently active.
81150000 BadAlreadyExists An equivalent rule already exists.
807D0000 BadTcpServerTooBusy The server cannot process the request because it is too busy.
807E0000 BadTcpMessageTypeInvalid The type of the message specified in the header invalid.
807F0000 BadTcpSecureChannelUnknown The SecureChannelId and/or TokenId are not currently in use.
80800000 BadTcpMessageTooLarge The size of the message chunk specified in the header is too large.
80810000 BadTcpNotEnoughResources There are not enough resources to process the request.
80820000 BadTcpInternalError An internal error occurred.
80830000 BadTcpEndpointUrlInvalid The server does not recognize the QueryString specified.
80840000 BadRequestInterrupted The request could not be sent because of a network interruption.
80850000 BadRequestTimeout Timeout occurred while processing the request.
80860000 BadSecureChannelClosed The secure channel has been closed.
80870000 BadSecureChannelTokenUnknown The token has expired or is not recognized.
80880000 BadSequenceNumberInvalid The sequence number is not valid.
80BE0000 BadProtocolVersionUnsupported The applications do not have compatible protocol versions.
80890000 BadConfigurationError There is a problem with the configuration that affects the usefulness of the value.
808A0000 BadNotConnected The variable should receive its value from another variable, but has never been configured to do so.
808B0000 BadDeviceFailure There has been a failure in the device/data source that generates the value that has affected the value.
808C0000 BadSensorFailure There has been a failure in the sensor from which the value is derived by the device/data source.
808D0000 BadOutOfService The source of the data is not operational.
808E0000 BadDeadbandFilterInvalid The deadband filter is not valid.
408F0000 UncertainNoCommunicationLastUsableValue Communication to the data source has failed. The variable value is the last value that had a good quality.
40900000 UncertainLastUsableValue Whatever was updating this value has stopped doing so.
40910000 UncertainSubstituteValue The value is an operational value that was manually overwritten.
40920000 UncertainInitialValue The value is an initial value for a variable that normally receives its value from another variable.
40930000 UncertainSensorNotAccurate The value is at one of the sensor limits.
40940000 UncertainEngineeringUnitsExceeded The value is outside of the range of values defined for this parameter.
40950000 UncertainSubNormal The data value is derived from multiple sources and has less than the required number of Good sources.
00960000 GoodLocalOverride The value has been overridden.
00EB0000 GoodSubNormal The value is derived from multiple sources and has the required number of Good sources, but less than the full number of Good sources.
80970000 BadRefreshInProgress This Condition refresh failed, a Condition refresh operation is already in progress.
80980000 BadConditionAlreadyDisabled This condition has already been disabled.
80CC0000 BadConditionAlreadyEnabled This condition has already been enabled.
80990000 BadConditionDisabled Property not available, this condition is disabled.
809A0000 BadEventIdUnknown The specified event id is not recognized.
80BB0000 BadEventNotAcknowledgeable The event cannot be acknowledged.
80CD0000 BadDialogNotActive The dialog condition is not active.
80CE0000 BadDialogResponseInvalid The response is not valid for the dialog.
80CF0000 BadConditionBranchAlreadyAcked The condition branch has already been acknowledged.
80D00000 BadConditionBranchAlreadyConfirmed The condition branch has already been confirmed.
80D10000 BadConditionAlreadyShelved The condition has already been shelved.
80D20000 BadConditionNotShelved The condition is not currently shelved.
80D30000 BadShelvingTimeOutOfRange The shelving time not within an acceptable range.
809B0000 BadNoData No data exists for the requested time range or event filter.
80D70000 BadBoundNotFound No data found to provide upper or lower bound value.
80D80000 BadBoundNotSupported The server cannot retrieve a bound for the variable.
809D0000 BadDataLost Data is missing due to collection started/stopped/lost.
809E0000 BadDataUnavailable Expected data is unavailable for the requested time range due to an un-mounted volume, an off-line archive or tape, or similar reason for temporary unavailability.
809F0000 BadEntryExists The data or event was not successfully inserted because a matching entry exists.
80A00000 BadNoEntryExists The data or event was not successfully updated because no matching entry exists.
80A10000 BadTimestampNotSupported The client requested history using a timestamp format the server does not support (i.e requested ServerTimestamp when server only supports SourceTimestamp).
00A20000 GoodEntryInserted The data or event was successfully inserted into the historical database.
00A30000 GoodEntryReplaced The data or event field was successfully replaced in the historical database.
40A40000 UncertainDataSubNormal The aggregate value is derived from multiple values and has less than the required number of Good values.
00A50000 GoodNoData No data exists for the requested time range or event filter.
00A60000 GoodMoreData More data is available in the time range beyond the number of values requested.
80D40000 BadAggregateListMismatch The requested number of Aggregates does not match the requested number of NodeIds.
80D50000 BadAggregateNotSupported The requested Aggregate is not support by the server.
80D60000 BadAggregateInvalidInputs The aggregate value could not be derived due to invalid data inputs.
80DA0000 BadAggregateConfigurationRejected The aggregate configuration is not valid for specified node.
00D90000 GoodDataIgnored The request specifies fields which are not valid for the EventType or cannot be saved by the historian.
80E40000 BadRequestNotAllowed The request was rejected by the server because it did not meet the criteria set by the server.
81130000 BadRequestNotComplete The request has not been processed by the server yet.
80E80000 BadTransactionPending The operation is not allowed because a transaction is in progress.
80E90000 BadLocked The requested operation is not allowed, because the Node is locked by a different application.
80EC0000 BadRequiresLock The requested operation is not allowed, because the Node is not locked by the application.
00DC0000 GoodEdited The value does not come from the real source and has been edited by the server.
00DD0000 GoodPostActionFailed There was an error in execution of these post-actions.
40DE0000 UncertainDominantValueChanged The related EngineeringUnit has been changed but the Variable Value is still provided based on the previous unit.
00E00000 GoodDependentValueChanged A dependent value has been changed but the change has not been applied to the device.
80E10000 BadDominantValueChanged The related EngineeringUnit has been changed but this change has not been applied to the device. The Variable Value is still dependent on the previous unit but its status is currently Bad.
40E20000 UncertainDependentValueChanged A dependent value has been changed but the change has not been applied to the device. The quality of the dominant variable is uncertain.
80E30000 BadDependentValueChanged A dependent value has been changed but the change has not been applied to the device. The quality of the dominant variable is Bad.
00A70000 GoodCommunicationEvent The communication layer has raised an event.
00A80000 GoodShutdownEvent The system is shutting down.
00A90000 GoodCallAgain The operation is not finished and needs to be called again.
00AA0000 GoodNonCriticalTimeout A non-critical timeout occurred.
80AB0000 BadInvalidArgument One or more arguments are invalid.
80AC0000 BadConnectionRejected Could not establish a network connection to remote server.
80AD0000 BadDisconnect The server has disconnected from the client.
80AE0000 BadConnectionClosed The network connection has been closed.
80AF0000 BadInvalidState The operation cannot be completed because the object is closed, uninitialized or in some other invalid state.
80B00000 BadEndOfStream Cannot move beyond end of the stream.
80B10000 BadNoDataAvailable No data is currently available for reading from a non-blocking stream.
80B20000 BadWaitingForResponse The asynchronous operation is waiting for a response.
80B30000 BadOperationAbandoned The asynchronous operation was abandoned by the caller.
80B40000 BadExpectedStreamToBlock The stream did not return all data requested (possibly because it is a non-blocking stream).
80B50000 BadWouldBlock Non blocking behaviour is required and the operation would block.
80B60000 BadSyntaxError A value had an invalid syntax.
80B70000 BadMaxConnectionsReached The operation could not be finished because all available connections are in use.
42080000 UncertainTransducerInManual The value may not be accurate because the transducer is in manual mode.
42090000 UncertainSimulatedValue The value is simulated.
420A0000 UncertainSensorCalibration The value may not be accurate due to a sensor calibration fault.
420F0000 UncertainConfigurationError The value may not be accurate due to a configuration issue.
04010000 GoodCascadeInitializationAcknowledged The value source supports cascade handshaking and the value has been Initialized based on an initialization request from a cascade secondary.
04020000 GoodCascadeInitializationRequest The value source supports cascade handshaking and is requesting initialization of a cascade primary.
04030000 GoodCascadeNotInvited The value source supports cascade handshaking, however, the source's current state does not allow for cascade.
04040000 GoodCascadeNotSelected The value source supports cascade handshaking, however, the source has not selected the corresponding cascade primary for use.
04070000 GoodFaultStateActive There is a fault state condition active in the value source.
04080000 GoodInitiateFaultState A fault state condition is being requested of the destination.
04090000 GoodCascade The value is accurate, and the signal source supports cascade handshaking.
80E70000 BadDataSetIdInvalid The DataSet specified for the DataSetWriter creation is invalid.
""";
}

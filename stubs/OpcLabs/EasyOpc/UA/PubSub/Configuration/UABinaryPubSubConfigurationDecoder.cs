// Stand-in for the SDK's decoding of a PubSub configuration (OPC UA Part 14 structures) in the UA Binary encoding (Part 6).
using System.Collections.ObjectModel;
using OpcLabs.EasyOpc.UA.AddressSpace;
using OpcLabs.EasyOpc.UA.PubSub.Internal;

namespace OpcLabs.EasyOpc.UA.PubSub.Configuration
{
    /// <summary>
    /// Decodes an extension object holding a UABinaryFileDataType whose body is a PubSubConfigurationDataType (as the
    /// configuration files of Part 14 are), or holding a PubSubConfigurationDataType itself.
    /// </summary>
    internal static class UABinaryPubSubConfigurationDecoder
    {
        // Binary encoding IDs (namespace 0) of the structures decoded.
        private const uint UABinaryFileDataType = 15422, PubSubConfigurationDataType = 21154;
        private const uint NetworkAddressUrlDataType = 21152, PublishedDataItemsDataType = 15679, PublishedEventsDataType = 15681;

        public static UAPubSubConfigurationElement Decode(Stream stream)
        {
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            return Decode(memory.ToArray());
        }

        public static UAPubSubConfigurationElement Decode(byte[] data)
        {
            try
            {
                var reader = new UABinaryReader(data);
                var typeId = reader.ReadNodeId();
                var encoding = reader.ReadByte();
                var id = StandardId(typeId);
                if (encoding != 1 || id is not (UABinaryFileDataType or PubSubConfigurationDataType))
                    throw new FormatException(encoding != 1
                        ? "It does not start with a binary-encoded extension object."
                        : $"It holds a structure of encoding ID {typeId}, not a UABinaryFileDataType (i={UABinaryFileDataType}) " +
                          $"or PubSubConfigurationDataType (i={PubSubConfigurationDataType}).");
                var body = new UABinaryReader(reader.ReadByteString() ?? []);
                if (reader.Remaining != 0)
                    throw new FormatException($"{reader.Remaining} byte(s) follow the encoded structure.");
                return id == UABinaryFileDataType ? ReadFile(body) : ReadConfiguration(body);
            }
            catch (FormatException exception)
            {
                throw new InvalidDataException("The data is not a valid UA Binary PubSub configuration.", exception);
            }
        }

        #region Structures

        private static UAPubSubConfigurationElement ReadFile(UABinaryReader r)
        {
            ReadSchemaHeader(r);
            r.ReadString(); // SchemaLocation
            ReadKeyValuePairs(r); // FileHeader
            if (r.ReadVariant() is not UAExtensionObject { Body: { } body } content ||
                StandardId(content.TypeId) != PubSubConfigurationDataType)
                throw new FormatException("The body of the UABinaryFileDataType is not a PubSubConfigurationDataType.");
            return ReadConfiguration(new UABinaryReader(body));
        }

        private static UAPubSubConfigurationElement ReadConfiguration(UABinaryReader r)
        {
            var configuration = new UAPubSubConfigurationElement();
            AddAll(configuration.PublishedDataSets, r.ReadArray(() => ReadPublishedDataSet(r)), d => d.Name, "published datasets");
            AddAll(configuration.Connections, r.ReadArray(() => ReadConnection(r)), c => c.Name, "connections");
            configuration.Enabled = r.ReadBoolean();
            return configuration;
        }

        private static UAPublishedDataSetElement ReadPublishedDataSet(UABinaryReader r) => new()
        {
            Name = r.ReadString() ?? "",
            DataSetFolder = r.ReadArray(() => r.ReadString() ?? "") ?? [],
            DataSetMetaData = ReadMetaData(r),
            ExtensionFields = ReadKeyValuePairs(r),
            DataSetSource = ReadSource(r.ReadExtensionObject()),
        };

        private static UADataSetMetaData ReadMetaData(UABinaryReader r)
        {
            ReadSchemaHeader(r);
            return new UADataSetMetaData
            {
                Name = r.ReadString(),
                Description = r.ReadLocalizedText(),
                Fields = r.ReadArray(() => new UAFieldMetaData
                {
                    Name = r.ReadString(),
                    Description = r.ReadLocalizedText(),
                    FieldFlags = r.ReadUInt16(),
                    BuiltInType = (UABuiltInType)r.ReadByte(),
                    DataType = r.ReadNodeId(),
                    ValueRank = r.ReadInt32(),
                    ArrayDimensions = r.ReadArray(r.ReadUInt32) ?? [],
                    MaxStringLength = r.ReadUInt32(),
                    DataSetFieldId = r.ReadGuid(),
                    Properties = ReadKeyValuePairs(r),
                }) ?? [],
                DataSetClassId = r.ReadGuid(),
                MajorVersion = r.ReadUInt32(),
                MinorVersion = r.ReadUInt32(),
            };
        }

        private static UAPublishedDataSetSourceElement? ReadSource(UAExtensionObject source)
        {
            var id = StandardId(source.TypeId);
            if (id == PublishedDataItemsDataType && source.Body is { } body)
            {
                var r = new UABinaryReader(body);
                return new UAPublishedDataSetSourceElement
                {
                    SourceType = "PublishedDataItems",
                    PublishedData = r.ReadArray(() => new UAPublishedVariableElement
                    {
                        PublishedVariable = r.ReadNodeId(),
                        AttributeId = r.ReadUInt32(),
                        SamplingIntervalHint = r.ReadDouble(),
                        DeadbandType = r.ReadUInt32(),
                        DeadbandValue = r.ReadDouble(),
                        IndexRange = r.ReadString(),
                        SubstituteValue = r.ReadVariant(),
                        MetaDataProperties = r.ReadArray(() => r.ReadQualifiedName().ToString()) ?? [],
                    }) ?? [],
                };
            }
            if (source.TypeId.IsNull && source.Body is null)
                return null;
            return new UAPublishedDataSetSourceElement
                { SourceType = id == PublishedEventsDataType ? "PublishedEvents" : source.TypeId + " (not decoded)" };
        }

        private static UAPubSubConnectionElement ReadConnection(UABinaryReader r)
        {
            var connection = new UAPubSubConnectionElement
            {
                Name = r.ReadString() ?? "",
                Enabled = r.ReadBoolean(),
                PublisherId = r.ReadVariant(),
                TransportProfileUri = r.ReadString(),
                Address = ReadAddress(r.ReadExtensionObject()),
                ConnectionProperties = ReadKeyValuePairs(r),
                TransportSettings = ReadSettings(r.ReadExtensionObject()),
            };
            var inConnection = $" in the connection \"{connection.Name}\"";
            AddAll(connection.WriterGroups, r.ReadArray(() => ReadWriterGroup(r)), g => g.Name, "writer groups" + inConnection);
            AddAll(connection.ReaderGroups, r.ReadArray(() => ReadReaderGroup(r)), g => g.Name, "reader groups" + inConnection);
            return connection;
        }

        private static UANetworkAddressElement? ReadAddress(UAExtensionObject address)
        {
            if (StandardId(address.TypeId) != NetworkAddressUrlDataType || address.Body is null)
                return address.TypeId.IsNull ? null
                    : throw new FormatException($"The network address of encoding ID {address.TypeId} is not a NetworkAddressUrlDataType.");
            var r = new UABinaryReader(address.Body);
            return new UANetworkAddressElement { NetworkInterface = r.ReadString(), Url = r.ReadString() };
        }

        /// <summary>The fields of PubSubGroupDataType, which writer and reader groups begin with.</summary>
        private static T ReadGroup<T>(UABinaryReader r, T group) where T : UAPubSubGroupElement
        {
            group.Name = r.ReadString() ?? "";
            group.Enabled = r.ReadBoolean();
            group.SecurityMode = (UAMessageSecurityMode)r.ReadInt32();
            group.SecurityGroupId = r.ReadString();
            group.SecurityKeyServices = ReadEndpointUrls(r);
            group.MaxNetworkMessageSize = r.ReadUInt32();
            group.GroupProperties = ReadKeyValuePairs(r);
            return group;
        }

        private static UAWriterGroupElement ReadWriterGroup(UABinaryReader r)
        {
            var group = ReadGroup(r, new UAWriterGroupElement());
            group.WriterGroupId = r.ReadUInt16();
            group.PublishingInterval = r.ReadDouble();
            group.KeepAliveTime = r.ReadDouble();
            group.Priority = r.ReadByte();
            group.LocaleIds = r.ReadArray(r.ReadString) ?? [];
            group.HeaderLayoutUri = r.ReadString();
            group.TransportSettings = ReadSettings(r.ReadExtensionObject());
            group.MessageSettings = ReadSettings(r.ReadExtensionObject());
            AddAll(group.DataSetWriters, r.ReadArray(() => new UADataSetWriterElement
            {
                Name = r.ReadString() ?? "",
                Enabled = r.ReadBoolean(),
                DataSetWriterId = r.ReadUInt16(),
                DataSetFieldContentMask = (UADataSetFieldContentMask)r.ReadUInt32(),
                KeyFrameCount = r.ReadUInt32(),
                DataSetName = r.ReadString(),
                DataSetWriterProperties = ReadKeyValuePairs(r),
                TransportSettings = ReadSettings(r.ReadExtensionObject()),
                MessageSettings = ReadSettings(r.ReadExtensionObject()),
            }), w => w.Name, $"dataset writers in the writer group \"{group.Name}\"");
            return group;
        }

        private static UAReaderGroupElement ReadReaderGroup(UABinaryReader r)
        {
            var group = ReadGroup(r, new UAReaderGroupElement());
            group.TransportSettings = ReadSettings(r.ReadExtensionObject());
            group.MessageSettings = ReadSettings(r.ReadExtensionObject());
            AddAll(group.DataSetReaders, r.ReadArray(() =>
            {
                var reader = new UADataSetReaderElement
                {
                    Name = r.ReadString() ?? "",
                    Enabled = r.ReadBoolean(),
                    PublisherId = r.ReadVariant(),
                    WriterGroupId = r.ReadUInt16(),
                    DataSetWriterId = r.ReadUInt16(),
                    DataSetMetaData = ReadMetaData(r),
                    DataSetFieldContentMask = (UADataSetFieldContentMask)r.ReadUInt32(),
                    MessageReceiveTimeout = r.ReadDouble(),
                    KeyFrameCount = r.ReadUInt32(),
                    HeaderLayoutUri = r.ReadString(),
                    SecurityMode = (UAMessageSecurityMode)r.ReadInt32(),
                    SecurityGroupId = r.ReadString(),
                };
                ReadEndpointUrls(r); // SecurityKeyServices
                ReadKeyValuePairs(r); // DataSetReaderProperties
                reader.TransportSettings = ReadSettings(r.ReadExtensionObject());
                reader.MessageSettings = ReadSettings(r.ReadExtensionObject());
                reader.SubscribedDataSet = ReadSettings(r.ReadExtensionObject());
                return reader;
            }), d => d.Name, $"dataset readers in the reader group \"{group.Name}\"");
            return group;
        }

        #endregion

        #region Settings (transport and message settings, decoded by their field list)

        private static readonly Func<UABinaryReader, object?> Str = r => r.ReadString();
        private static readonly Func<UABinaryReader, object?> Dbl = r => r.ReadDouble();
        private static readonly Func<UABinaryReader, object?> U16 = r => r.ReadUInt16();
        private static readonly Func<UABinaryReader, object?> U32 = r => r.ReadUInt32();
        private static readonly Func<UABinaryReader, object?> I32 = r => r.ReadInt32();
        private static readonly Func<UABinaryReader, object?> UadpNetworkMask = r => (UAUadpNetworkMessageContentMask)r.ReadUInt32();
        private static readonly Func<UABinaryReader, object?> UadpDataSetMask = r => (UAUadpDataSetMessageContentMask)r.ReadUInt32();
        private static readonly Func<UABinaryReader, object?> JsonNetworkMask = r => (UAJsonNetworkMessageContentMask)r.ReadUInt32();
        private static readonly Func<UABinaryReader, object?> JsonDataSetMask = r => (UAJsonDataSetMessageContentMask)r.ReadUInt32();

        private static readonly Dictionary<uint, (string Name, (string Field, Func<UABinaryReader, object?> Read)[] Fields)> Settings = new()
        {
            [17468] = ("DatagramConnectionTransportDataType", [("DiscoveryAddress", r => ReadAddress(r.ReadExtensionObject()))]),
            [15479] = ("BrokerConnectionTransportDataType", [("ResourceUri", Str), ("AuthenticationProfileUri", Str)]),
            [21155] = ("DatagramWriterGroupTransportDataType", [("MessageRepeatCount", r => r.ReadByte()), ("MessageRepeatDelay", Dbl)]),
            [15727] = ("BrokerWriterGroupTransportDataType", [("QueueName", Str), ("ResourceUri", Str),
                ("AuthenticationProfileUri", Str), ("RequestedDeliveryGuarantee", I32)]),
            [15729] = ("BrokerDataSetWriterTransportDataType", [("QueueName", Str), ("ResourceUri", Str),
                ("AuthenticationProfileUri", Str), ("RequestedDeliveryGuarantee", I32), ("MetaDataQueueName", Str),
                ("MetaDataUpdateTime", Dbl)]),
            [15733] = ("BrokerDataSetReaderTransportDataType", [("QueueName", Str), ("ResourceUri", Str),
                ("AuthenticationProfileUri", Str), ("RequestedDeliveryGuarantee", I32), ("MetaDataQueueName", Str)]),
            [15715] = ("UadpWriterGroupMessageDataType", [("GroupVersion", U32), ("DataSetOrdering", I32),
                ("NetworkMessageContentMask", UadpNetworkMask), ("SamplingOffset", Dbl),
                ("PublishingOffset", r => r.ReadArray(r.ReadDouble))]),
            [15717] = ("UadpDataSetWriterMessageDataType", [("DataSetMessageContentMask", UadpDataSetMask),
                ("ConfiguredSize", U16), ("NetworkMessageNumber", U16), ("DataSetOffset", U16)]),
            [15718] = ("UadpDataSetReaderMessageDataType", [("GroupVersion", U32), ("NetworkMessageNumber", U16),
                ("DataSetOffset", U16), ("DataSetClassId", r => r.ReadGuid()), ("NetworkMessageContentMask", UadpNetworkMask),
                ("DataSetMessageContentMask", UadpDataSetMask), ("PublishingInterval", Dbl), ("ReceiveOffset", Dbl),
                ("ProcessingOffset", Dbl)]),
            [15719] = ("JsonWriterGroupMessageDataType", [("NetworkMessageContentMask", JsonNetworkMask)]),
            [15724] = ("JsonDataSetWriterMessageDataType", [("DataSetMessageContentMask", JsonDataSetMask)]),
            [15725] = ("JsonDataSetReaderMessageDataType", [("NetworkMessageContentMask", JsonNetworkMask),
                ("DataSetMessageContentMask", JsonDataSetMask)]),
        };

        /// <summary>Settings of a known structure by their fields; others by their encoding ID only; null when absent.</summary>
        private static UAPubSubSettingsElement? ReadSettings(UAExtensionObject settings)
        {
            if (settings.TypeId.IsNull && settings.Body is null)
                return null;
            if (StandardId(settings.TypeId) is not { } id || !Settings.TryGetValue(id, out var type) || settings.Body is null)
                return new UAPubSubSettingsElement(settings.TypeId + " (not decoded)", []);
            var r = new UABinaryReader(settings.Body);
            return new UAPubSubSettingsElement(type.Name,
                type.Fields.Select(f => new KeyValuePair<string, object?>(f.Field, f.Read(r))).ToList());
        }

        #endregion

        #region Parts

        /// <summary>The fields of DataTypeSchemaHeader (the data type descriptions are read over).</summary>
        private static void ReadSchemaHeader(UABinaryReader r)
        {
            r.ReadArray(r.ReadString); // Namespaces
            r.ReadArray(() => // StructureDataTypes: StructureDescription
            {
                ReadDataTypeDescription(r);
                r.ReadNodeId(); // DefaultEncodingId
                r.ReadNodeId(); // BaseDataType
                r.ReadInt32(); // StructureType
                return r.ReadArray(() => // Fields: StructureField
                {
                    r.ReadString();
                    r.ReadLocalizedText();
                    r.ReadNodeId();
                    r.ReadInt32();
                    r.ReadArray(r.ReadUInt32);
                    r.ReadUInt32();
                    return r.ReadBoolean();
                });
            });
            r.ReadArray(() => // EnumDataTypes: EnumDescription
            {
                ReadDataTypeDescription(r);
                r.ReadArray(() => // Fields: EnumField
                {
                    r.ReadInt64();
                    r.ReadLocalizedText();
                    r.ReadLocalizedText();
                    return r.ReadString();
                });
                return r.ReadByte(); // BuiltInType
            });
            r.ReadArray(() => // SimpleDataTypes: SimpleTypeDescription
            {
                ReadDataTypeDescription(r);
                r.ReadNodeId(); // BaseDataType
                return r.ReadByte(); // BuiltInType
            });
        }

        private static void ReadDataTypeDescription(UABinaryReader r)
        {
            r.ReadNodeId(); // DataTypeId
            r.ReadQualifiedName(); // Name
        }

        /// <summary>An array of EndpointDescription, of which the endpoint URLs are kept.</summary>
        private static IReadOnlyList<string?> ReadEndpointUrls(UABinaryReader r) => r.ReadArray(() =>
        {
            var url = r.ReadString();
            r.ReadString(); // Server: ApplicationDescription
            r.ReadString();
            r.ReadLocalizedText();
            r.ReadInt32();
            r.ReadString();
            r.ReadString();
            r.ReadArray(r.ReadString);
            r.ReadByteString(); // ServerCertificate
            r.ReadInt32(); // SecurityMode
            r.ReadString(); // SecurityPolicyUri
            r.ReadArray(() => // UserIdentityTokens: UserTokenPolicy
            {
                r.ReadString();
                r.ReadInt32();
                r.ReadString();
                r.ReadString();
                return r.ReadString();
            });
            r.ReadString(); // TransportProfileUri
            r.ReadByte(); // SecurityLevel
            return url;
        }) ?? [];

        private static IReadOnlyList<KeyValuePair<string, object?>> ReadKeyValuePairs(UABinaryReader r) =>
            r.ReadArray(() => new KeyValuePair<string, object?>(r.ReadQualifiedName().ToString(), r.ReadVariant())) ?? [];

        private static uint? StandardId(UANodeId id) =>
            id.IsStandardNamespace && id.IdType == UAIdType.Numeric ? id.NumericIdentifier : null;

        /// <summary>Names are keys: two items of one collection may not have the same name.</summary>
        private static void AddAll<T>(KeyedCollection<string, T> collection, T[]? items, Func<T, string> name, string what)
        {
            foreach (var item in items ?? [])
            {
                if (collection.Contains(name(item)))
                    throw new FormatException($"Two {what} are named \"{name(item)}\".");
                collection.Add(item);
            }
        }

        #endregion
    }
}

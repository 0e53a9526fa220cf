// Stand-in for the OPC DA servers (COM and XML-DA) that the SDK's DA client connects to: simulated items whose values
// are computed when read (a ramp from the clock, random numbers, registers that keep what was written).
using System.Globalization;
using OpcLabs.BaseLib.ComInterop;
using OpcLabs.EasyOpc.DataAccess;
using OpcLabs.EasyOpc.DataAccess.AddressSpace;
using static OpcLabs.BaseLib.ComInterop.VarTypes;

namespace OpcLabs.EasyOpc.Simulation
{
    internal enum SimFunction { Ramp, Random, Register, Unreliable }

    /// <summary>A leaf of a DA server: an item with its data type, value function and access paths.</summary>
    internal sealed class DAItem : SimNode
    {
        private object? _register;
        private DateTime _written = DateTime.UtcNow;

        public DAItem(string name, VarTypes dataType, SimFunction function, params string[] accessPaths) : base(name, null)
        {
            (DataType, Function, AccessPaths) = (dataType, function, accessPaths);
            _register = DAValues.Convert(dataType == BStr ? "" : 0, dataType);
        }

        public VarTypes DataType { get; }
        public SimFunction Function { get; }
        public string[] AccessPaths { get; }

        /// <summary>Called with each value written (in the item's data type).</summary>
        public Action<object?>? Written { get; init; }

        public DAAccessRights AccessRights =>
            Function == SimFunction.Register ? DAAccessRights.ReadableAndWriteable : DAAccessRights.Readable;

        /// <summary>The range of an analog value, in engineering units.</summary>
        public (double Low, double High)? EuRange => Function switch
        {
            SimFunction.Ramp => (0, 60),
            SimFunction.Random or SimFunction.Unreliable => (0, 100),
            _ => null,
        };

        public DAVtq Read(VarTypes requestedDataType)
        {
            var now = DateTime.UtcNow;
            object? value;
            DateTime timestamp;
            lock (this)
                (value, timestamp) = Function switch
                {
                    SimFunction.Ramp => (now.TimeOfDay.TotalSeconds % 60, now),
                    SimFunction.Register => (_register, _written),
                    SimFunction.Unreliable when now.Second % 3 == 0 =>
                        throw OpcErrors.Make(0x80004005, "E_FAIL", "Unspecified error"),
                    _ => (Random.Shared.NextDouble() * 100, now),
                };
            return new DAVtq(DAValues.Convert(DAValues.Convert(value, DataType), requestedDataType), timestamp, new DAQuality(192));
        }

        public void Write(object? value)
        {
            if (Function != SimFunction.Register)
                throw OpcErrors.Make(0xC0040006, "OPC_E_BADRIGHTS", "The item's access rights do not allow the operation.");
            var converted = DAValues.Convert(value, DataType);
            lock (this)
                (_register, _written) = (converted, DateTime.UtcNow);
            Written?.Invoke(converted);
        }
    }

    /// <summary>Conversion of values between the COM data types.</summary>
    internal static class DAValues
    {
        private static readonly Dictionary<VarTypes, Type> Types = new()
        {
            [I1] = typeof(sbyte), [I2] = typeof(short), [I4] = typeof(int), [I8] = typeof(long), [Int] = typeof(int),
            [UI1] = typeof(byte), [UI2] = typeof(ushort), [UI4] = typeof(uint), [UI8] = typeof(ulong), [UInt] = typeof(uint),
            [R4] = typeof(float), [R8] = typeof(double), [Cy] = typeof(decimal), [VarTypes.Decimal] = typeof(decimal),
            [Date] = typeof(DateTime), [BStr] = typeof(string), [Bool] = typeof(bool),
        };

        /// <summary>The value in the data type (Empty: unchanged); a value that does not convert fails as a server reports it.</summary>
        public static object? Convert(object? value, VarTypes dataType)
        {
            if (dataType is Empty or Variant)
                return value;
            try
            {
                // Conversion here always uses the invariant culture. An OPC DA server converts
                // with the locale set for the client's group, so converting between strings and
                // numbers or dates can give other results than a real server.
                return System.Convert.ChangeType(value, Types[dataType], CultureInfo.InvariantCulture);
            }
            catch (Exception exception) when (exception is InvalidCastException or FormatException or OverflowException
                                                  or KeyNotFoundException)
            {
                throw OpcErrors.Make(0xC0040004, "OPC_E_BADTYPE", "The server cannot convert the data between the " +
                                                                   "specified format and/or requested data type and the canonical data type.");
            }
        }
    }

    /// <summary>A simulated DA server.</summary>
    internal sealed class DAServer : SimServer
    {
        /// <summary>The fastest rate at which the server samples values for subscriptions (milliseconds).</summary>
        public const int ScanRate = 50;

        public static readonly DAServer Kit = new("OPCLabs.KitServer.2", new Guid("c8a12f17-1e03-401e-b53d-6c654dd576da"), null,
            new ServerCategories { OpcDA10 = true, OpcDA20 = true, OpcDA30 = true }, '.',
            Branch("Demo", new DAItem("Ramp", R8, SimFunction.Ramp), new DAItem("Single", R4, SimFunction.Register),
                new DAItem("Unreliable", R8, SimFunction.Unreliable)),
            Branch("Simulation", new DAItem("Random", R8, SimFunction.Random, "Direct", "Buffered"),
                new DAItem("Register_BOOL", Bool, SimFunction.Register), new DAItem("Register_BSTR", BStr, SimFunction.Register),
                new DAItem("Register_I4", I4, SimFunction.Register), new DAItem("Register_R8", R8, SimFunction.Register)),
            Branch("SimulateEvents", Branch("ConditionState1", new DAItem("Activate", Bool, SimFunction.Register)
            {
                Written = value => AEServer.Kit.SetActive("Simulation.ConditionState1", (bool)value!),
            })));

        public static readonly DAServer Xml = new("XmlDaSampleServer", null,
            "http://opcxml.demo-this.com/XmlDaSampleServer/Service.asmx", new ServerCategories { XmlDA10 = true }, '/',
            Branch("Dynamic", Branch("Analog Types", new DAItem("Double", R8, SimFunction.Ramp),
                new DAItem("Int", I4, SimFunction.Random))),
            Branch("Static", Branch("Analog Types", new DAItem("Double", R8, SimFunction.Register),
                new DAItem("Int", I4, SimFunction.Register))));

        private DAServer(string progId, Guid? clsid, string? url, ServerCategories categories, char separator, params SimNode[] nodes)
            : base(progId, clsid, url, "Simulated OPC DA server", categories, separator, new SimNode("", nodes))
        {
        }

        public static IEnumerable<SimServer> All => new SimServer[] { Kit, Xml };

        private static SimNode Branch(string name, params SimNode[] children) => new(name, children);

        /// <summary>The node by item ID, node path (OPC XML) or browse path; null or empty: the root.</summary>
        public SimNode Resolve(DANodeDescriptor descriptor)
        {
            if (!string.IsNullOrEmpty(descriptor.NodePath) && Url is null)
                throw OpcErrors.InvalidArgument("a node path is only used with OPC XML-DA servers");
            return Find(string.IsNullOrEmpty(descriptor.ItemId) ? descriptor.NodePath : descriptor.ItemId, descriptor.BrowsePath)
                   ?? throw UnknownItem();
        }

        private static Exception UnknownItem() => OpcErrors.Make(0xC0040007, "OPC_E_UNKNOWNITEMID",
            "The item ID is not defined in the server address space or no longer exists in the server address space.");

        /// <summary>The item (a leaf) that the descriptor names, with the access path checked.</summary>
        public DAItem ResolveItem(DANodeDescriptor descriptor)
        {
            var node = Resolve(descriptor);
            if (node is not DAItem item)
                throw node == Root
                    ? OpcErrors.Make(0xC0040008, "OPC_E_INVALIDITEMID", "The item ID does not conform to the server's syntax.")
                    : UnknownItem();
            if (descriptor is DAItemDescriptor { AccessPath.Length: > 0 } itemDescriptor &&
                !item.AccessPaths.Contains(itemDescriptor.AccessPath, StringComparer.OrdinalIgnoreCase))
                throw OpcErrors.Make(0xC004000A, "OPC_E_UNKNOWNPATH", "The item's access path is not known to the server.");
            return item;
        }

        public DANodeElementCollection Browse(SimNode parent, DABrowseParameters parameters) => new(parent.Children
            .Where(node => parameters.BrowseFilter switch
            {
                DABrowseFilter.Branches => node.IsBranch,
                DABrowseFilter.Leaves => !node.IsBranch,
                _ => true,
            } && SimServers.MatchesWildcard(node.Name, parameters.ElementNameFilter) && (node is not DAItem item ||
                (parameters.DataTypeFilter == 0 || (VarTypes)parameters.DataTypeFilter == item.DataType) &&
                ((DAAccessRight)item.AccessRights & parameters.AccessRightsFilter) == parameters.AccessRightsFilter &&
                SimServers.MatchesWildcard(item.Function.ToString(), parameters.VendorFilter)))
            .Select(node => new DANodeElement
            {
                Name = node.Name, ItemId = node.Id, BrowsePath = node.BrowsePath, IsBranch = node.IsBranch,
                HasChildren = node.Children.Count != 0,
            }));

        /// <summary>The properties of an item: the standard ones, engineering units of analog items, and 15000 (vendor).</summary>
        public static IEnumerable<(DAPropertyIds Id, string Description, VarTypes DataType, Func<object?> Get)> Properties(DAItem item)
        {
            yield return (DAPropertyIds.DataType, "Item Canonical DataType", I2, () => item.DataType);
            yield return (DAPropertyIds.Value, "Item Value", item.DataType, () => item.Read(Empty).Value);
            yield return (DAPropertyIds.Quality, "Item Quality", I2, () => (short)item.Read(Empty).Quality.Code);
            yield return (DAPropertyIds.Timestamp, "Item Timestamp", Date, () => item.Read(Empty).TimestampUtc);
            yield return (DAPropertyIds.AccessRights, "Item Access Rights", I4, () => item.AccessRights);
            yield return (DAPropertyIds.ScanRate, "Server Scan Rate", R4, () => (float)ScanRate);
            if (item.EuRange is { } range)
            {
                yield return (DAPropertyIds.EuType, "Item EU Type", I4, () => 1);
                yield return (DAPropertyIds.HighEU, "High EU", R8, () => range.High);
                yield return (DAPropertyIds.LowEU, "Low EU", R8, () => range.Low);
            }
            yield return ((DAPropertyIds)15000, "Simulation function", BStr, () => item.Function.ToString());
        }
    }
}

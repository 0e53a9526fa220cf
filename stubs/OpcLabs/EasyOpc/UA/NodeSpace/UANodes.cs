// Stand-in for the SDK's OPC UA server node space: the folders and data variables of the server's address space.
using OpcLabs.EasyOpc.UA.AddressSpace;
using OpcLabs.EasyOpc.UA.Engine;
using OpcLabs.EasyOpc.UA.OperationModel;

namespace OpcLabs.EasyOpc.UA.NodeSpace
{
    /// <summary>A node of a server's address space. It gets its node id when it joins the address space of a server.</summary>
    public abstract class UANode
    {
        private protected UANode(string name, UANodeClass nodeClass, uint typeDefinitionId)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            NodeClass = nodeClass;
            TypeDefinitionId = typeDefinitionId;
        }

        /// <summary>The browse name and display name.</summary>
        public string Name { get; }

        internal UANodeClass NodeClass { get; }
        internal uint TypeDefinitionId { get; set; }
        /// <summary>Type of the reference from the parent; 0: Organizes below a folder, HasComponent below other nodes.</summary>
        internal uint ReferenceTypeId { get; set; }
        internal UANodeId NodeId { get; set; } = new();
        internal UANode? Parent { get; private set; }
        internal UAAddressSpace? AddressSpace { get; set; }
        internal List<UANode> Children { get; } = [];

        internal void AddChild(UANode node)
        {
            ArgumentNullException.ThrowIfNull(node);
            lock ((object?)AddressSpace ?? this)
            {
                if (node.Parent is not null)
                    throw new InvalidOperationException($"The node \"{node.Name}\" is already in a folder.");
                node.Parent = this;
                if (node.ReferenceTypeId == 0)
                    node.ReferenceTypeId = TypeDefinitionId == 61 ? 35u : 47u;
                Children.Add(node);
                AddressSpace?.Register(node);
            }
        }

        internal void RemoveChildren(Func<UANode, bool> predicate)
        {
            lock ((object?)AddressSpace ?? this)
                foreach (var child in Children.Where(predicate).ToList())
                {
                    Children.Remove(child);
                    child.Parent = null;
                    AddressSpace?.Unregister(child);
                }
        }

        /// <summary>An attribute other than Value; false when the node class has no such attribute.</summary>
        internal virtual bool TryGetAttribute(UAAttributeId attributeId, out object? value)
        {
            value = attributeId switch
            {
                UAAttributeId.NodeId => NodeId,
                UAAttributeId.NodeClass => (int)NodeClass,
                UAAttributeId.BrowseName => new UAQualifiedName(NodeId.NamespaceIndex, Name),
                UAAttributeId.DisplayName => Name,
                UAAttributeId.Description => "",
                UAAttributeId.WriteMask or UAAttributeId.UserWriteMask => 0u,
                _ => null,
            };
            return value is not null;
        }
    }

    /// <summary>A folder (an Object of FolderType) that organizes other nodes.</summary>
    public class UAFolder : UANode
    {
        public UAFolder(string name) : base(name, UANodeClass.Object, 61) { }

        /// <summary>Creates a folder and adds it to the parent folder (also when one of that name is there already).</summary>
        public static UAFolder CreateIn(UAFolder parentFolder, string name)
        {
            var folder = new UAFolder(name);
            (parentFolder ?? throw new ArgumentNullException(nameof(parentFolder))).Add(folder);
            return folder;
        }

        public void Add(UANode node) => AddChild(node);

        /// <summary>Removes the nodes added to the folder (the standard nodes of the server stay).</summary>
        public void Clear() => RemoveChildren(child => child.NodeId.IsNull || !child.NodeId.IsStandardNamespace);

        internal override bool TryGetAttribute(UAAttributeId attributeId, out object? value)
        {
            if (attributeId != UAAttributeId.EventNotifier)
                return base.TryGetAttribute(attributeId, out value);
            value = (byte)0;
            return true;
        }
    }

    /// <summary>
    /// A data variable. Its value is kept in the node, unless functions given by the program read or write it; the type
    /// argument of those functions is its data type. Readable and writable unless told otherwise.
    /// </summary>
    public class UADataVariable : UANode
    {
        private Func<object?>? _read;
        private Action<object?>? _write;
        private object? _value;

        public UADataVariable(string name) : base(name, UANodeClass.Variable, 63) { }

        /// <summary>Creates a data variable and adds it to the parent folder.</summary>
        public static UADataVariable CreateIn(UAFolder parentFolder, string name)
        {
            var variable = new UADataVariable(name);
            (parentFolder ?? throw new ArgumentNullException(nameof(parentFolder))).Add(variable);
            return variable;
        }

        internal bool IsReadable { get; private set; } = true;
        internal bool IsWritable { get; private set; } = true;
        internal Type? DataType { get; private set; }

        public UADataVariable Readable(bool value)
        {
            IsReadable = value;
            return this;
        }

        public UADataVariable Writable(bool value)
        {
            IsWritable = value;
            return this;
        }

        /// <summary>Each read of the value calls the function.</summary>
        public UADataVariable ReadValueFunction<T>(Func<T> function)
        {
            ArgumentNullException.ThrowIfNull(function);
            (_read, DataType) = (() => function(), typeof(T));
            return this;
        }

        /// <summary>Each write of the value calls the action, with the value written.</summary>
        public UADataVariable WriteValueAction<T>(Action<T> action)
        {
            ArgumentNullException.ThrowIfNull(action);
            (_write, DataType) = (value => action((T)value!), typeof(T));
            return this;
        }

        internal UAAttributeData ReadValue(UAIndexRangeList indexRange)
        {
            var now = DateTime.UtcNow;
            if (!IsReadable)
                return UAAddressSpace.BadData("BadNotReadable");
            object? value;
            try
            {
                value = _read is null ? _value : _read();
            }
            catch (Exception exception)
            {
                AddressSpace?.Server.ReportAddressSpaceError(new UAException("BadInternalError", $"Reading {NodeId} failed: {exception.Message}", exception));
                return UAAddressSpace.BadData("BadInternalError");
            }
            var status = indexRange.TryApply(value, out var ranged);
            return status.IsGood ? new UAAttributeData(ranged, status, now, now) : UAAddressSpace.BadData(status.CodeBitsSymbol);
        }

        /// <summary>Good, or the bad status a server gives (not writable, type mismatch, index range errors, failure of the action).</summary>
        internal UAStatusCode WriteValue(object? value, UAIndexRangeList indexRange)
        {
            if (!IsWritable)
                return new UAStatusCode { CodeBitsSymbol = "BadNotWritable" };
            if (DataType is not null && value?.GetType() != DataType)
                return new UAStatusCode { CodeBitsSymbol = "BadTypeMismatch" };
            try
            {
                if (indexRange.Count != 0)
                {
                    var status = indexRange.TrySplice(_read is null ? _value : _read(), value, out value);
                    if (!status.IsGood)
                        return status;
                }
                if (_write is null)
                    _value = value;
                else
                    _write(value);
            }
            catch (Exception exception)
            {
                AddressSpace?.Server.ReportAddressSpaceError(new UAException("BadInternalError", $"Writing {NodeId} failed: {exception.Message}", exception));
                return new UAStatusCode { CodeBitsSymbol = "BadInternalError" };
            }
            return new UAStatusCode();
        }

        internal override bool TryGetAttribute(UAAttributeId attributeId, out object? value)
        {
            value = attributeId switch
            {
                UAAttributeId.DataType => UAVariantCodec.DataTypeIdOf(DataType ?? _value?.GetType()),
                UAAttributeId.ValueRank => (DataType ?? _value?.GetType()) is { IsArray: true } type && type != typeof(byte[]) ? 1 : -1,
                UAAttributeId.AccessLevel or UAAttributeId.UserAccessLevel => (byte)((IsReadable ? 1 : 0) | (IsWritable ? 2 : 0)),
                UAAttributeId.MinimumSamplingInterval => 0.0,
                UAAttributeId.Historizing => false,
                _ => null,
            };
            return value is not null || base.TryGetAttribute(attributeId, out value);
        }
    }

    /// <summary>A method of an object: checks the input arguments, then the handler computes the outputs.</summary>
    internal sealed class UAMethod(string name, Type[] inputTypes, Func<UAServerSession, object?[], object?[]> handler)
        : UANode(name, UANodeClass.Method, 0)
    {
        public object?[] Call(UAServerSession session, object?[] inputs)
        {
            if (inputs.Length != inputTypes.Length)
                throw new UAException(inputs.Length < inputTypes.Length ? "BadArgumentsMissing" : "BadTooManyArguments",
                    $"The method {Name} takes {inputTypes.Length} input argument(s) ({string.Join(", ", inputTypes.Select(t => t.Name))}).");
            for (var i = 0; i < inputs.Length; i++)
                if (inputs[i]?.GetType() != inputTypes[i])
                    throw new UAException("BadTypeMismatch", $"Input argument {i + 1} of the method {Name} must be of type {inputTypes[i].Name}.");
            return handler(session, inputs);
        }

        internal override bool TryGetAttribute(UAAttributeId attributeId, out object? value)
        {
            value = attributeId is UAAttributeId.Executable or UAAttributeId.UserExecutable ? true : null;
            return value is not null || base.TryGetAttribute(attributeId, out value);
        }
    }

    /// <summary>A standard reference type; its subtypes are its children (by HasSubtype).</summary>
    internal sealed class UAReferenceType(string name, bool isAbstract) : UANode(name, UANodeClass.ReferenceType, 0)
    {
        internal override bool TryGetAttribute(UAAttributeId attributeId, out object? value)
        {
            value = attributeId switch { UAAttributeId.IsAbstract => isAbstract, UAAttributeId.Symmetric => false, _ => null };
            return value is not null || base.TryGetAttribute(attributeId, out value);
        }
    }
}

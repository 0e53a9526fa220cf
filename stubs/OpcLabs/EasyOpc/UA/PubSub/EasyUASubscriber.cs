// Stand-in for the SDK's PubSub subscriber (EasyUASubscriber, its interface, management and field descriptor).
using Microsoft.Extensions.Configuration;
using OpcLabs.BaseLib.Extensibility.Internal;
using OpcLabs.EasyOpc.UA.PubSub.Engine;
using OpcLabs.EasyOpc.UA.PubSub.OperationModel;
using OpcLabs.EasyOpc.UA.PubSub.Services;

namespace OpcLabs.EasyOpc.UA.PubSub
{
    public delegate void EasyUADataSetMessageEventHandler(object sender, EasyUADataSetMessageEventArgs e);

    public delegate void EasyUADataSetFieldMessageEventHandler(object sender, EasyUADataSetFieldMessageEventArgs e);

    /// <summary>Selects a field of a dataset: by name, by position (<c>#index</c>), or by dataset field ID.</summary>
    public class UADataSetFieldDescriptor
    {
        public UADataSetFieldDescriptor(string name) => Name = name;

        public static implicit operator UADataSetFieldDescriptor(string name) => new(name);

        public string Name { get; set; }

        /// <summary>When not empty, the field is selected by this ID (which needs the dataset metadata).</summary>
        public Guid DataSetFieldId { get; set; }

        public override string ToString() => DataSetFieldId == Guid.Empty ? Name : $"{Name} ({DataSetFieldId})";
    }

    public interface IEasyUASubscriber
    {
        /// <summary>Raised for the dataset messages of subscriptions made without a callback.</summary>
        event EasyUADataSetMessageEventHandler DataSetMessage;

        int SubscribeDataSet(UASubscribeDataSetArguments arguments, EasyUADataSetMessageEventHandler? callback);

        void UnsubscribeDataSet(int handle);

        int SubscribeDataSetField(UASubscribeDataSetArguments arguments, UADataSetFieldDescriptor dataSetFieldDescriptor,
            EasyUADataSetFieldMessageEventHandler callback);

        void UnsubscribeDataSetField(int handle);
    }

    /// <summary>
    /// Receives PubSub messages (UDP and MQTT; UADP and JSON), decodes them, filters them and calls back for each
    /// dataset message or field. Services: <see cref="IUAPubSubSniffer"/> and <see cref="IPluginManagement"/>.
    /// </summary>
    public class EasyUASubscriber : IEasyUASubscriber, IServiceProvider, IUAPubSubSniffer
    {
        private readonly IConfiguration? _configuration;
        private EasyUASubscriberCore? _core;

        public EasyUASubscriber(IConfiguration? configuration = null) => _configuration = configuration;

        /// <summary>True: this subscriber has its own connections; false: it shares them with other instances.</summary>
        public bool Isolated { get; set; }

        public event EasyUADataSetMessageEventHandler? DataSetMessage;

        public event UAPubSubCaptureEventHandler? Capture;

        private EasyUASubscriberCore Core => _core ??= Isolated ? new EasyUASubscriberCore() : EasyUASubscriberCore.Shared;

        public int SubscribeDataSet(UASubscribeDataSetArguments arguments, EasyUADataSetMessageEventHandler? callback)
        {
            ArgumentNullException.ThrowIfNull(arguments);
            void Deliver(EasyUADataSetMessageEventArgs e) => (callback ?? DataSetMessage)?.Invoke(this, e);
            return Core.Subscribe(arguments, _configuration, new EasyUASubscriberCore.Sink
            {
                DataSet = (header, dataSet) => Deliver(new EasyUADataSetMessageEventArgs(header, dataSet.Data, dataSet.Exception)),
                Failure = (header, exception) => Deliver(new EasyUADataSetMessageEventArgs(header, null, exception)),
            });
        }

        public void UnsubscribeDataSet(int handle) => Core.Unsubscribe(handle);

        public int SubscribeDataSetField(UASubscribeDataSetArguments arguments, UADataSetFieldDescriptor dataSetFieldDescriptor,
            EasyUADataSetFieldMessageEventHandler callback)
        {
            ArgumentNullException.ThrowIfNull(arguments);
            ArgumentNullException.ThrowIfNull(dataSetFieldDescriptor);
            ArgumentNullException.ThrowIfNull(callback);
            var descriptor = new UADataSetFieldDescriptor(dataSetFieldDescriptor.Name)
                { DataSetFieldId = dataSetFieldDescriptor.DataSetFieldId };
            return Core.Subscribe(arguments, _configuration, new EasyUASubscriberCore.Sink
            {
                Field = descriptor,
                DataSet = (header, dataSet) =>
                {
                    if (dataSet.Exception is not null)
                        callback(this, new EasyUADataSetFieldMessageEventArgs(header, descriptor, null, dataSet.Exception));
                    else if (dataSet.Data is { } data && EasyUASubscriberCore.FindField(data, descriptor) is { } fieldData)
                        callback(this, new EasyUADataSetFieldMessageEventArgs(header, descriptor, fieldData));
                },
                Failure = (header, exception) =>
                    callback(this, new EasyUADataSetFieldMessageEventArgs(header, descriptor, null, exception)),
            });
        }

        public void UnsubscribeDataSetField(int handle) => Core.Unsubscribe(handle);

        int IUAPubSubSniffer.SubscribeCapture(UASubscribeDataSetArguments arguments, UAPubSubCaptureTypes captureTypes,
            UAPubSubCaptureEventHandler? callback)
        {
            ArgumentNullException.ThrowIfNull(arguments);
            return Core.Subscribe(arguments, _configuration, new EasyUASubscriberCore.Sink
            {
                CaptureTypes = captureTypes,
                Capture = e => (callback ?? Capture)?.Invoke(this, e),
            });
        }

        void IUAPubSubSniffer.UnsubscribeCapture(int handle) => Core.Unsubscribe(handle);

        public object? GetService(Type serviceType) =>
            serviceType == typeof(IUAPubSubSniffer) ? this
            : serviceType == typeof(IPluginManagement) ? EasyUASubscriberCore.PluginManagement
            : null;
    }

    /// <summary>Management of the subscriber component: its plug-ins (the transports and message mappings it has).</summary>
    public class EasyUASubscriberManagement : IServiceProvider
    {
        public object? GetService(Type serviceType) =>
            serviceType == typeof(IPluginManagement) ? EasyUASubscriberCore.PluginManagement : null;
    }
}

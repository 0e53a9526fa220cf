// Stand-in for the SDK's IEasyUAClient extensions: waiting for the value of monitored items.
using OpcLabs.BaseLib.OperationModel;
using OpcLabs.EasyOpc.UA.OperationModel;

namespace OpcLabs.EasyOpc.UA.Extensions;

public static class IEasyUAClientExtension2
{
    public static UAMonitoredItemArguments DefaultWaitMonitoredItemArguments => new();

    /// <summary>Subscribes, waits for the first good value, and unsubscribes; throws on a failure, a bad status or the timeout.</summary>
    public static object? WaitForValue(this IEasyUAClient client, UAMonitoredItemArguments monitoredItemArguments, int millisecondsTimeout)
    {
        var result = WaitForMultipleValues(client, [monitoredItemArguments], millisecondsTimeout)[0];
        return result.Succeeded ? result.Value : throw result.Exception!;
    }

    /// <summary>Like <see cref="WaitForValue"/> for each item, in one subscription; the timeout (-1: none) is for all together.</summary>
    public static ValueResult[] WaitForMultipleValues(this IEasyUAClient client, UAMonitoredItemArguments[] argumentsArray, int millisecondsTimeout)
    {
        ArgumentNullException.ThrowIfNull(client);
        var results = new ValueResult?[argumentsArray.Length];
        using var remaining = new CountdownEvent(argumentsArray.Length);
        var handles = client.SubscribeMultipleMonitoredItems(argumentsArray.Select((arguments, index) => new EasyUAMonitoredItemArguments(arguments)
        {
            DataChangeCallback = (_, e) =>
            {
                var status = e.AttributeData?.StatusCode;
                var result = e.Exception is { } exception ? new ValueResult(exception)
                    : status!.IsBad ? new ValueResult(new UAException(status))
                    : status.IsGood ? new ValueResult(e.AttributeData!.Value) : null;
                if (result is not null && Interlocked.CompareExchange(ref results[index], result, null) is null)
                    remaining.Signal();
            },
        }).ToArray());
        try
        {
            remaining.Wait(millisecondsTimeout);
        }
        finally
        {
            client.UnsubscribeMultipleMonitoredItems(handles);
        }
        return results.Select(r => r ?? new ValueResult(new TimeoutException($"No value arrived within {millisecondsTimeout} ms."))).ToArray();
    }
}

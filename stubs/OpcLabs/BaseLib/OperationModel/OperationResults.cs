// Stand-in for the SDK's OpcLabs.BaseLib.OperationModel (operation results, exceptions, event args).
namespace OpcLabs.BaseLib.OperationModel
{
    /// <summary>Outcome of an operation: success, or the exception that made it fail.</summary>
    public class OperationResult(Exception? exception = null) : Info
    {
        public Exception? Exception { get; } = exception;

        public bool Succeeded => Exception is null;

        public override string ToString() => Succeeded ? "Success" : $"*** Failure: {Exception!.Message}";
    }

    /// <summary>Outcome of an operation that gives a value.</summary>
    public class ValueResult : OperationResult
    {
        public ValueResult(object? value) => Value = value;

        public ValueResult(Exception exception) : base(exception ?? throw new ArgumentNullException(nameof(exception))) { }

        public object? Value { get; }

        /// <summary>Runs the function; an exception it throws is captured in the result instead of propagating.</summary>
        public static ValueResult<T> PerformOperation<T>(Func<T> function)
        {
            try
            {
                return new ValueResult<T>(function());
            }
            catch (Exception exception)
            {
                return new ValueResult<T>(exception);
            }
        }

        public override string ToString() => Succeeded ? Value?.ToString() ?? "" : base.ToString();
    }

    public class ValueResult<T> : ValueResult
    {
        public ValueResult(T value) : base(value) { }

        public ValueResult(Exception exception) : base(exception) { }

        public new T Value => base.Value is T value ? value : default!;
    }

    public class OperationException : Exception
    {
        public OperationException(Exception innerException) : base(innerException.Message, innerException) { }

        public OperationException(string message, Exception? innerException = null) : base(message, innerException) { }
    }

    /// <summary>Event data that carries a failure.</summary>
    public class FailureEventArgs(Exception exception) : EventArgs
    {
        public Exception Exception { get; } = exception;

        public override string ToString() => $"*** {Exception.Message}";
    }
}

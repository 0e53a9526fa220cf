// Stand-in for the SDK's console support: one reader of the console input lines, shared by prompts and waits.
using System.Collections.Concurrent;

namespace OpcLabs.BaseLib.Console
{
    /// <summary>
    /// Reads the lines of the console input through one background reader, so that a command that waits for the user
    /// and the prompt that follows it take the lines in order.
    /// </summary>
    public static class ConsoleInput
    {
        private sealed class Pump
        {
            public readonly TextReader Source;
            public readonly BlockingCollection<string> Lines = new();

            public Pump(TextReader source)
            {
                Source = source;
                new Thread(() =>
                {
                    try
                    {
                        while (source.ReadLine() is { } line)
                            Lines.Add(line);
                    }
                    catch (Exception exception) when (exception is IOException or ObjectDisposedException)
                    {
                    }
                    Lines.CompleteAdding();
                }) { IsBackground = true, Name = "Console input" }.Start();
            }
        }

        private static readonly object SyncRoot = new();
        private static Pump? _pump;

        /// <summary>Reads the next line; null at the end of the input.</summary>
        public static string? ReadLine() => TryReadLine(Timeout.InfiniteTimeSpan, CancellationToken.None, out var line) ? line : null;

        /// <summary>
        /// Waits for the next line. Returns false on timeout, cancellation or at the end of the input;
        /// <paramref name="endOfInput"/> tells the last case apart.
        /// </summary>
        public static bool TryReadLine(TimeSpan timeout, CancellationToken cancellationToken, out string? line) =>
            TryReadLine(timeout, cancellationToken, out line, out _);

        public static bool TryReadLine(TimeSpan timeout, CancellationToken cancellationToken, out string? line, out bool endOfInput)
        {
            line = null;
            endOfInput = false;
            var lines = CurrentPump().Lines;
            try
            {
                if (lines.TryTake(out line, (int)timeout.TotalMilliseconds, cancellationToken))
                    return true;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            endOfInput = lines.IsCompleted;
            return false;
        }

        private static Pump CurrentPump()
        {
            lock (SyncRoot)
            {
                var source = System.Console.In;
                if (_pump is null || _pump.Source != source)
                    _pump = new Pump(source);
                return _pump;
            }
        }
    }
}

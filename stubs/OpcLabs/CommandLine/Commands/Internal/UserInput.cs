// Stand-in for the SDK's command-line framework: waiting for the execution time span or for the user.
using OpcLabs.BaseLib.Console;

namespace OpcLabs.CommandLine.Commands.Internal
{
    internal static class UserInput
    {
        private static readonly List<CancellationTokenSource> Cancellations = new();
        private static bool _handlerInstalled;

        /// <summary>While registered, Ctrl+C cancels the source instead of ending the process.</summary>
        public static IDisposable RegisterCancellation(CancellationTokenSource cancellation)
        {
            lock (Cancellations)
            {
                if (!_handlerInstalled)
                {
                    Console.CancelKeyPress += (_, e) =>
                    {
                        lock (Cancellations)
                        {
                            if (Cancellations.Count == 0)
                                return;
                            e.Cancel = true;
                            foreach (var source in Cancellations)
                                source.Cancel();
                        }
                    };
                    _handlerInstalled = true;
                }
                Cancellations.Add(cancellation);
            }
            return new Registration(cancellation);
        }

        /// <summary>
        /// Waits for the time span (null or infinite: without a limit), until the user enters a line or presses
        /// Ctrl+C. At the end of the input, an interactive session stops waiting; a one-shot run keeps waiting.
        /// </summary>
        public static void Wait(TimeSpan? timeSpan, InteractiveSession? session)
        {
            using var cancellation = new CancellationTokenSource();
            using var registration = RegisterCancellation(cancellation);
            if (timeSpan is { } limit && limit != Timeout.InfiniteTimeSpan)
                cancellation.CancelAfter(limit);
            while (!cancellation.IsCancellationRequested)
            {
                if (ConsoleInput.TryReadLine(Timeout.InfiniteTimeSpan, cancellation.Token, out _, out var endOfInput))
                    return;
                if (endOfInput)
                {
                    if (session is not null)
                        return;
                    cancellation.Token.WaitHandle.WaitOne();
                }
            }
        }

        private sealed class Registration : IDisposable
        {
            private readonly CancellationTokenSource _cancellation;
            public Registration(CancellationTokenSource cancellation) => _cancellation = cancellation;

            public void Dispose()
            {
                lock (Cancellations)
                    Cancellations.Remove(_cancellation);
            }
        }
    }

    /// <summary>Splits a command line into tokens; double quotes group, a doubled quote inside them is one quote.</summary>
    internal static class CommandLineTokenizer
    {
        public static string[] Split(string line)
        {
            var tokens = new List<string>();
            var token = new System.Text.StringBuilder();
            bool inQuotes = false, inToken = false;
            for (var i = 0; i < line.Length; i++)
            {
                var c = line[i];
                if (c == '"')
                {
                    if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        token.Append('"');
                        i++;
                    }
                    else
                        inQuotes = !inQuotes;
                    inToken = true;
                }
                else if (char.IsWhiteSpace(c) && !inQuotes)
                {
                    if (inToken)
                        tokens.Add(token.ToString());
                    token.Clear();
                    inToken = false;
                }
                else
                {
                    token.Append(c);
                    inToken = true;
                }
            }
            if (inToken)
                tokens.Add(token.ToString());
            return tokens.ToArray();
        }
    }
}

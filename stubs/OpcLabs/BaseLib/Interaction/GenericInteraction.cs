// Stand-in for the SDK's OpcLabs.BaseLib.Interaction (generic user interaction, console implementation).
using OpcLabs.BaseLib.Console;

namespace OpcLabs.BaseLib.Interaction
{
    public interface IGenericInteraction
    {
        void Information(IServiceProvider serviceProvider);
        void Information(IServiceProvider serviceProvider, params string?[] textBlocks);
        void Warning(IServiceProvider serviceProvider, string message, object? detail = null);
        Task<bool> AskYesNo(IServiceProvider serviceProvider, string caption, string question, string? context = null,
            bool isSensitive = false, int initiallyFocusedFoundValueIndex = -1);
        Task<int> ChooseSingle(IServiceProvider serviceProvider, string caption, string question, IReadOnlyList<string> choices,
            string? context = null, bool isSensitive = false, int initiallyFocusedFoundValueIndex = -1);
    }

    /// <summary>
    /// Writes to System.Console.Out (looked up at each call, so Console.SetOut redirects it); reads answers through
    /// ConsoleInput (the one reader of the console input lines). At end of input a question takes its default answer.
    /// Answers are never echoed.
    /// </summary>
    public sealed class ConsoleGenericInteraction : IGenericInteraction
    {
        public static ConsoleGenericInteraction Instance { get; } = new();

        private static TextWriter Out => System.Console.Out;

        public void Information(IServiceProvider serviceProvider) => Out.WriteLine();

        public void Information(IServiceProvider serviceProvider, params string?[] textBlocks) => Out.WriteLine(string.Concat(textBlocks));

        public void Warning(IServiceProvider serviceProvider, string message, object? detail = null)
        {
            var detailText = detail is Exception exception ? exception.Message : detail?.ToString();
            Out.WriteLine(string.IsNullOrEmpty(detailText) ? $"*** {message}" : $"*** {message}: {detailText}");
        }

        /// <summary>Default (empty line or end of input): yes when initiallyFocusedFoundValueIndex is 0, otherwise no.</summary>
        public Task<bool> AskYesNo(IServiceProvider serviceProvider, string caption, string question, string? context = null,
            bool isSensitive = false, int initiallyFocusedFoundValueIndex = -1)
        {
            bool defaultAnswer = initiallyFocusedFoundValueIndex == 0;
            WriteCaption(caption);
            while (true)
            {
                Out.WriteLine($"{question} (y/n)");
                string? line = ConsoleInput.ReadLine();
                if (line is null)
                    Out.WriteLine($"(end of input, default answer: {(defaultAnswer ? "yes" : "no")})");
                switch (line?.Trim().ToLowerInvariant())
                {
                    case null or "": return Task.FromResult(defaultAnswer);
                    case "y" or "yes": return Task.FromResult(true);
                    case "n" or "no": return Task.FromResult(false);
                }
                Out.WriteLine("Please answer y (yes) or n (no).");
            }
        }

        /// <summary>Accepts the 1-based number or the text of a choice; default (empty line or end of input): the focused one, or the first.</summary>
        public Task<int> ChooseSingle(IServiceProvider serviceProvider, string caption, string question, IReadOnlyList<string> choices,
            string? context = null, bool isSensitive = false, int initiallyFocusedFoundValueIndex = -1)
        {
            int defaultIndex = initiallyFocusedFoundValueIndex >= 0 && initiallyFocusedFoundValueIndex < choices.Count ? initiallyFocusedFoundValueIndex : 0;
            WriteCaption(caption);
            while (true)
            {
                Out.WriteLine(question);
                for (int i = 0; i < choices.Count; i++)
                    Out.WriteLine($"  {i + 1}. {choices[i]}{(i == defaultIndex ? " (default)" : "")}");
                Out.WriteLine($"Enter a number from 1 to {choices.Count}, or the choice text:");
                string? line = ConsoleInput.ReadLine()?.Trim();
                if (line is null)
                    Out.WriteLine($"(end of input, default choice: {defaultIndex + 1})");
                if (string.IsNullOrEmpty(line))
                    return Task.FromResult(defaultIndex);
                if (int.TryParse(line, out int number) && number >= 1 && number <= choices.Count)
                    return Task.FromResult(number - 1);
                for (int i = 0; i < choices.Count; i++)
                    if (string.Equals(choices[i], line, StringComparison.OrdinalIgnoreCase))
                        return Task.FromResult(i);
                Out.WriteLine("That is not one of the choices.");
            }
        }

        private static void WriteCaption(string caption)
        {
            if (!string.IsNullOrEmpty(caption))
                Out.WriteLine(caption);
        }
    }
}

namespace OpcLabs.BaseLib.Interaction.Extensions
{
    /// <summary>Extensions of IGenericInteraction (all overloads are instance members of the interface).</summary>
    public static class IGenericInteractionExtension
    {
    }
}

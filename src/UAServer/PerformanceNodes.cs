using System;
using System.Threading;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.OperationModel;
using OpcLabs.EasyOpc.UA;
using OpcLabs.EasyOpc.UA.NodeSpace;

namespace OpcCmd.Commands.UAServer
{
    /// <summary>
    /// Builds a folder of read-only counter variables for performance tests. All of them share one
    /// counter.
    /// </summary>
    internal static class PerformanceNodes
    {
        /// <summary>
        /// The counter state.
        /// </summary>
        private static int _counter;

        /// <summary>
        /// An empty or null parameter selects the default of 10000 nodes; otherwise Int32.Parse
        /// throws on non-numeric input, and a zero or negative count creates no nodes.
        /// </summary>
        public static void AddToParent(UAFolder parentFolder, string parameter)
        {
            // Number of nodes to create.
            const int defaultCount = 10000;
            int count = defaultCount;
            if (!String.IsNullOrEmpty(parameter))
            {
                #pragma warning disable CA1305 // Specify IFormatProvider
                // Parsing uses the current culture, because no IFormatProvider is given.
                count = Int32.Parse(parameter);
                #pragma warning restore CA1305 // Specify IFormatProvider
            }

            UAFolder folder = UAFolder.CreateIn(parentFolder, "Performance");
            UAFolder sharedCounterFolder = UAFolder.CreateIn(folder, "SharedCounter");
            // Calling this a second time on the same parent creates a second "Performance" folder;
            // this code does not reuse an existing one.
            for (int index = 0; index < count; index++)
            {
                // Names are padded to 10 digits so that they sort in numeric order, for example
                // index 42 becomes "0000000042". Every read of any node increments the shared
                // counter atomically, so each read returns a distinct value.
                UADataVariable.CreateIn(sharedCounterFolder, index.ToString("D10"))
                    .ReadValueFunction<int>(() => Interlocked.Increment(ref _counter)).Writable(false);
            }
        }
    }
}

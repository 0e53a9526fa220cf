using System;

using OpcLabs.EasyOpc.UA.NodeSpace;

namespace UAServerDemoLibrary
{
    /// <summary>
    /// Provides nodes on a 'Demo' folder.
    /// </summary>
    public static class DemoNodes
    {
        /// <summary>
        /// Called by a node space demo code when adding node to the specified parent folder.
        /// </summary>
        public static void AddToParent(UAFolder parentFolder)
        {
            var demoFolder = new UAFolder("Demo");

            // Read-only variables whose values are computed on each read, so that they change over time.

            // Rises from 0 to 99 by one each second, then starts again.
            UADataVariable.CreateIn(demoFolder, "Ramp")
                .ReadValueFunction(() => (int)(DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond % 100)).Writable(false);
            // A new random number on each read.
            UADataVariable.CreateIn(demoFolder, "Random")
                .ReadValueFunction(() => Random.Shared.NextDouble()).Writable(false);
            // A sine wave with a period of one minute.
            UADataVariable.CreateIn(demoFolder, "Sine")
                .ReadValueFunction(() => Math.Sin(2 * Math.PI * (DateTime.UtcNow.Ticks % TimeSpan.TicksPerMinute) / TimeSpan.TicksPerMinute))
                .Writable(false);

            // The folder is attached only after its children are added, so the parent never holds a partly built Demo
            // folder.
            parentFolder.Add(demoFolder);
        }
    }
}

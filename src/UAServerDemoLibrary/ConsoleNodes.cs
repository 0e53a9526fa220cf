using System;

using OpcLabs.EasyOpc.UA.NodeSpace;

namespace UAServerDemoLibrary
{
    /// <summary>
    /// Provides nodes on a 'Console' folder.
    /// </summary>
    public static class ConsoleNodes
    {
        /// <summary>
        /// Called by a node space demo code when adding node to the specified parent folder.
        /// </summary>
        public static void AddToParent(UAFolder parentFolder)
        {
            var consoleFolder = new UAFolder("Console");

            // Both variables are write-only: reads are refused, and each written string goes
            // straight to the server process console.
            consoleFolder.Add(
                new UADataVariable("Write").Readable(false).WriteValueAction<string>(s => Console.Write(s)));
            consoleFolder.Add(
                new UADataVariable("WriteLine").Readable(false)
                    .WriteValueAction<string>(s => Console.WriteLine(s)));

            // The folder is attached only after its children are added, so the parent never holds
            // a partly built Console folder.
            parentFolder.Add(consoleFolder);
        }
    }
}

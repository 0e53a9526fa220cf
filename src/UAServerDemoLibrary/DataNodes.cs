using System;

using OpcLabs.EasyOpc.UA.NodeSpace;

namespace UAServerDemoLibrary
{
    /// <summary>
    /// Provides nodes on a 'Data' folder.
    /// </summary>
    public static class DataNodes
    {
        /// <summary>
        /// Called by a node space demo code when adding node to the specified parent folder.
        /// </summary>
        public static void AddToParent(UAFolder parentFolder)
        {
            var dataFolder = new UAFolder("Data");

            // Read/write variables of basic types; each keeps the value last written, starting from the default of its
            // type, in the value its functions capture (so each server has its own values).
            AddVariable<bool>("Boolean", false);
            AddVariable<int>("Int32", 0);
            AddVariable<double>("Double", 0);
            AddVariable<string>("String", "");
            AddVariable<DateTime>("DateTime", DateTime.MinValue);

            // An array, so that parts of it can be read and written by index ranges.
            AddVariable<int[]>("Int32Array", new int[10]);

            // The folder is attached only after its children are added, so the parent never holds a partly built Data
            // folder.
            parentFolder.Add(dataFolder);

            // Adds a read/write variable of type T (the data type it reports) whose functions share the captured value.
            void AddVariable<T>(string name, T value) =>
                UADataVariable.CreateIn(dataFolder, name).ReadValueFunction(() => value).WriteValueAction<T>(newValue => value = newValue);
        }
    }
}

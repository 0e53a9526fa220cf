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
            // type, in a local captured by its functions (so each server has its own values).
            bool booleanValue = false;
            UADataVariable.CreateIn(dataFolder, "Boolean")
                .ReadValueFunction(() => booleanValue).WriteValueAction<bool>(value => booleanValue = value);
            int int32Value = 0;
            UADataVariable.CreateIn(dataFolder, "Int32")
                .ReadValueFunction(() => int32Value).WriteValueAction<int>(value => int32Value = value);
            double doubleValue = 0;
            UADataVariable.CreateIn(dataFolder, "Double")
                .ReadValueFunction(() => doubleValue).WriteValueAction<double>(value => doubleValue = value);
            string stringValue = "";
            UADataVariable.CreateIn(dataFolder, "String")
                .ReadValueFunction(() => stringValue).WriteValueAction<string>(value => stringValue = value);
            DateTime dateTimeValue = DateTime.MinValue;
            UADataVariable.CreateIn(dataFolder, "DateTime")
                .ReadValueFunction(() => dateTimeValue).WriteValueAction<DateTime>(value => dateTimeValue = value);

            // An array, so that parts of it can be read and written by index ranges.
            int[] int32ArrayValue = new int[10];
            UADataVariable.CreateIn(dataFolder, "Int32Array")
                .ReadValueFunction(() => int32ArrayValue).WriteValueAction<int[]>(value => int32ArrayValue = value);

            // The folder is attached only after its children are added, so the parent never holds a partly built Data
            // folder.
            parentFolder.Add(dataFolder);
        }
    }
}

using System;
using System.IO;
using System.Runtime.InteropServices;

namespace AI.Common
{
    /// <summary>
    /// Helpers shared by the networks: reading model files, and the post-processing of their
    /// results.
    /// </summary>
    public static partial class InferenceNetworkUtils
    {
        /// <summary>
        /// A point as native code takes it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct StructMyPoint
        {
            public int X;
            public int Y;
        }

        /// <summary>
        /// The bytes of the model file networkName in netsDirectory, as they are. hashCode names
        /// the model the network expects; it is not computed from the file.
        /// </summary>
        public static byte[] ReadNetworkDataFromFile(string netsDirectory, string networkName, string hashCode)
        {
            string path = Path.Combine(netsDirectory, networkName);
            if (!File.Exists(path))
            {
                throw new FileNotFoundException($"The model file {path} (network {networkName}, hash {hashCode}) does not exist.", path);
            }
            return File.ReadAllBytes(path);
        }
    }
}

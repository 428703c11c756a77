using System;
using System.Collections.Generic;
using System.IO;

namespace AI.Common.Tools
{
    /// <summary>
    /// Reads a file that holds several models: a little-endian Int32 count, then for each model a
    /// little-endian Int32 byte length followed by that many bytes.
    /// </summary>
    public static class ModelFileHelper
    {
        public static List<byte[]> DeserializeModelDatas(byte[] trainedNetwork)
        {
            var modelDatas = new List<byte[]>();
            using (var reader = new BinaryReader(new MemoryStream(trainedNetwork)))
            {
                int count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    int length = reader.ReadInt32();
                    byte[] data = reader.ReadBytes(length);
                    if (length < 0 || data.Length != length)
                    {
                        throw new InvalidDataException($"Model {i} of {count} is cut short.");
                    }
                    modelDatas.Add(data);
                }
            }
            return modelDatas;
        }
    }
}

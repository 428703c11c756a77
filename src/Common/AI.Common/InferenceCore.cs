using System.Collections.Concurrent;

namespace AI.Common
{
    /// <summary>
    /// Devices a network runs on. Two spellings of one device share one value.
    /// </summary>
    public enum EnumDeviceType
    {
        CPU = 0,
        Cpu = CPU,
        GPU = 1,
    }

    /// <summary>
    /// Settings of the inference core. The thread count that networks give their sessions is
    /// one setting, spelled differently by different callers; all spellings share one value.
    /// </summary>
    public enum EnumInferCoreConfigKey
    {
        UseCPU = 0,
        CPUMultiThreadsNumber = UseCPU,
        OnnxRuntimeNumThreads = UseCPU,
        NumThreads = UseCPU,
        CPUCoreNums = UseCPU,
    }

    /// <summary>
    /// How a network is cloned.
    /// </summary>
    public enum EnumCloneMethod
    {
        DeepCloneIncludeModel,
        NetsDeepClone,
    }

    /// <summary>
    /// Holds the settings networks read when they load, per device.
    /// </summary>
    public class InferenceCore
    {
        private readonly ConcurrentDictionary<(EnumInferCoreConfigKey, EnumDeviceType), string> _configs = new ConcurrentDictionary<(EnumInferCoreConfigKey, EnumDeviceType), string>();

        public void SetConfig(EnumInferCoreConfigKey key, string value, EnumDeviceType device)
        {
            _configs[(key, device)] = value;
        }

        /// <summary>
        /// The value set for key and device, or null when none was set.
        /// </summary>
        public string GetConfig(EnumInferCoreConfigKey key, EnumDeviceType device)
        {
            return _configs.TryGetValue((key, device), out string value) ? value : null;
        }
    }

    /// <summary>
    /// A network that is loaded from its model bytes and run on one image at a time.
    /// </summary>
    public interface IInferenceNetwork : System.IDisposable
    {
        /// <summary>
        /// Identifies the exact model file the network expects.
        /// </summary>
        string HashCode { get; }
        /// <summary>
        /// File name of the model.
        /// </summary>
        string NetworkName { get; }
        bool ModelLoaded { get; }
        void LoadNetwork(InferenceCore core, EnumDeviceType device, byte[] trainedNetwork);
        void PreProcess(InferenceNetworkInputImage image);
        void RunModel();
        IDetectedObject[] PostProcess(InferenceNetworkInputImage image);
        IDetectedObject[] Process(InferenceNetworkInputImage image);
        IInferenceNetwork Clone(EnumCloneMethod cloneMethod);
    }
}

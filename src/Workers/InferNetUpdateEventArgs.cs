/*
 * Event data that pairs an inference network's enum name with the network instance for handlers;
 * both values are set once in the constructor and exposed read-only.
 */
using AI.Common;
using AI.DiagSystem.Workers.InferenceNetworks;

using System;

namespace AI.DiagSystem.Workers
{
    public class InferNetUpdateEventArgs:EventArgs
    {
		private EnumInferenceNetworkNames _inferNetName;
		private IInferenceNetwork _updatedInferNet;

        public EnumInferenceNetworkNames InferNetName => _inferNetName;
        public IInferenceNetwork UpdatedInferNet => _updatedInferNet;

        public InferNetUpdateEventArgs(EnumInferenceNetworkNames netName, IInferenceNetwork net)
        {
            this._inferNetName = netName;
            this._updatedInferNet = net;
        }
    }
}

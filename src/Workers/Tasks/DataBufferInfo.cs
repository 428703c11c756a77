/*
 * Describes one image buffer handed to the diagnosis tasks: its size, byte layout, color type and
 * offset info, its similarity to the previous frame, the detected organs mapped to their lesion
 * lists, and two flags that switch lesion segmentation and description on.
 */
using System.Collections.Generic;
using AI.Common;
using AI.DiagSystem.Workers.TaskResults;

namespace AI.DiagSystem.Workers.Tasks {

	public struct DataBufferInfo {
		public int Width;
		public int Height;
		public int ByteCount;
		public int BytesPerPixel;
		public EnumColorType ColorType;

		private OffsetInfo _dataBufferOffsetInfo;
		private float _similarityWithPreFrame;
		public Dictionary<DetectedOrgan, List<DetectedLesionWithDescription>> TaskResult;
		public bool EnableLesionSeg;
		public bool EnableDescription;

		public float SimilarityWithPreFrame {
			get => _similarityWithPreFrame;
			set => _similarityWithPreFrame = value;
		}

		public OffsetInfo DataBufferOffsetInfo {
			get => _dataBufferOffsetInfo;
			set => _dataBufferOffsetInfo = value;
		}
	}
}

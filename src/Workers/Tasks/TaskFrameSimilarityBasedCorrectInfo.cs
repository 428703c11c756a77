/*
 * Holds the settings for correcting frame results: a similar/dissimilar similarity threshold pair
 * and, per organ, how many frames focal and diffuse lesion detections need within the correction
 * window, which correction method applies to each kind, and a description-correction flag.
 */
using System.Collections.Generic;

namespace AI.DiagSystem.Workers.Tasks {
	public struct CorrectBasedSimilarityThreshold {
		private float _similarThresh;
		private float _dissimilarThresh;

		public float DissimilarThresh {
			get => _dissimilarThresh;
			set => _dissimilarThresh = value;
		}
		public float SimilarThresh {
			get => _similarThresh;
			set => _similarThresh = value;
		}

	}
	public struct FramesNumBasedCorrect {
		private int _focalNum;
		private int _diffuseNum;
		private int _bufferNum;
		private EnumMethodBasedCorrect _focalMethodBasedCorrect;
		private EnumMethodBasedCorrect _diffuseMethodBasedCorrect;
		private bool _descriptionCorrectSign;

		
		/// <summary>
		/// BufferNum is not set directly; each count setter recomputes it as the larger of the two
		/// counts.
		/// </summary>
		public int FocalNum {
			get => _focalNum;
			set {
				// Example: DiffuseNum 5 then FocalNum 3 gives BufferNum 5; FocalNum 7 then raises
				// it to 7; a fresh struct has all counts 0.
				_bufferNum = System.Math.Max( value , _diffuseNum );
				_focalNum = value;
			}
		}

		public int DiffuseNum {
			get => _diffuseNum;
			set {
				_bufferNum = System.Math.Max( _focalNum , value );
				_diffuseNum = value;
			}
		}

		public int BufferNum {
			get => _bufferNum;
		}

		public EnumMethodBasedCorrect FocalMethodBasedCorrect {
			get => _focalMethodBasedCorrect;
			set {
				_focalMethodBasedCorrect = value;
			}
		}

		public EnumMethodBasedCorrect DiffuseMethodBasedCorrect {
			get => _diffuseMethodBasedCorrect;
			set {
				_diffuseMethodBasedCorrect = value;
			}
		}

		public bool DescriptionCorrectSign {
			get => _descriptionCorrectSign;
			set => _descriptionCorrectSign = value;
		}
	}

	public struct TaskFrameSimilarityBasedCorrectInfo {
		private CorrectBasedSimilarityThreshold _correctBasedSimilarityThreshold;
		// Key: Organ; Value.FocalNum: 区域性病灶识别在校正窗口中至少有的数量; Value.DiffuseNum: 弥漫性病灶识别在校正窗口中至少有的数量
		private Dictionary<EnumOrgans,FramesNumBasedCorrect> _framesNumBasedCorrectInfo;
		
		public CorrectBasedSimilarityThreshold CorrectBasedSimilarityThreshold {
			get => _correctBasedSimilarityThreshold;
			set => _correctBasedSimilarityThreshold = value;
		}
		public Dictionary<EnumOrgans,FramesNumBasedCorrect> FramesNumBasedCorrectInfo {
			get => _framesNumBasedCorrectInfo;
			set => _framesNumBasedCorrectInfo = value;
		}

	}
}

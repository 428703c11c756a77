using AI.Common;

namespace AI.DiagSystem
{
    /// <summary>
    /// 우성병변판단을 위한 각 images 의 이미지 정보, 진단 결과 데이터 등을 관리하고
    /// 비교할 수 있도록 dummy 데이터를 포함하여 값을 초기화할 수 있도록 정의된 class
    /// </summary>
    public class LesionCompareImgInfos
    {
        private RawImage        _image;         public RawImage Image { get { return _image; } }
        private AIDiagResultPerImg _diagResult; public AIDiagResultPerImg DiagResult { get { return _diagResult; } }

        /// <summary>
        /// Empty placeholder, with null image and result, used where a comparison slot has no data.
        /// </summary>
        public LesionCompareImgInfos()
        {
            _image      = null;
            _diagResult = null;
        }
        public LesionCompareImgInfos(RawImage image, AIDiagResultPerImg diagResult)
        {
            _image      = image;
            _diagResult = diagResult;
        }

        /// <summary>
        /// Disposes only the image, and tolerates a null one. There is no IDisposable, so using
        /// blocks do not apply.
        /// </summary>
        public void Dispose()
        {
            _image?.Dispose();
        }
    }
}

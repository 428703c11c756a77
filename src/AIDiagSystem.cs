using AI.DiagSystem.Workers;
using AI.DiagSystem.Workers.WorkerInputs;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using AI.Common;
using AI.Common.Log;
using System.IO;
using System.Linq;

namespace AI.DiagSystem
{
    /// <summary>
    /// Facade over a worker pool and a result aggregator. Every request gets a GUID diag key;
    /// synchronous calls block on a per-key ManualResetEvent that the aggregator's finish callback
    /// sets, async calls return the key and report through NotifyDiagFinish.
    /// </summary>
    public class AIDiagSystem
    {
        #region 공유블락 - Worker 객체(_workerManager)와 결과 집계 객체(_resultAggregator)에 대한 Lock을 위한 객체

        /// <summary>
        /// Guards _workerManager, which DoDispose nulls under this lock, so requests and disposal
        /// never interleave on it.
        /// </summary>
        readonly object _workerLocker = new object();
        /// <summary>
        /// Guards _resultAggregator; every read and write of aggregated state goes through this
        /// lock, including the one made from worker callback threads.
        /// </summary>
        readonly object _resultLocker = new object();

        #endregion

        #region 멤버 변수들

        private WorkerManager _workerManager = null;
        private ResultsAggregator _resultAggregator = null;

        /// <summary>
        /// Set once by DoDispose; the event handlers check it so callbacks that arrive during or
        /// after teardown neither touch the released aggregator nor raise public events.
        /// </summary>
        volatile bool _disposing = false;

        volatile bool _isCropped = false;         // 이미지가 ROI로 잘린 이미지인지 판단
        volatile bool _enableLesionSeg = false;   // True로 설정될 경우, segmentation을 통해 세부 병변 분석 기능을 실행
        volatile bool _enableDescription = false; // True로 설정될 경우, Lang module을 통해 응답 텍스트 생성 기능을 실행
        volatile EnumScanParts _scanPart = EnumScanParts.NotSpecified;      // ScanPart 및 InferWork 설정에 따라 분석을 수행하는 Target Case가 결정됨.
        volatile EnumInferWorkName _inferTaskName = EnumInferWorkName.BreastYOLO_LiverYOLO_ThyroidYOLO;

        /// <summary>
        /// Holds only the keys a caller is currently blocked on. Async keys are never added, so
        /// their finish raises the event without any wait to release.
        /// </summary>
        private ConcurrentDictionary<string, ManualResetEvent> m_waitingDiagFinishEvents = new ConcurrentDictionary<string, ManualResetEvent>();
        /// <summary>
        /// Per-image wait budget in ms; a batch waits the larger of count times this and
        /// _minWaitTimeForAllImages.
        /// </summary>
        private const int _maxWaitTimeForOneImage = 2000;   // Milliseconds
        /// <summary>
        /// Floor of 900000 ms (15 minutes), and the whole timeout for a single image. A batch only
        /// exceeds it above 450 images (450 * 2000 = 900000).
        /// </summary>
        private const int _minWaitTimeForAllImages = 900000;   // Milliseconds

        #endregion

        #region Events

        /// <summary>
        /// 진단 완료 시 발생
        /// </summary>
        public event DiagFinishEventHandler NotifyDiagFinish;

        /// <summary>
        /// Inference 완료 시 분석 시간 전달
        /// </summary>
        public event EventHandler<InferTimeEventArgs> NotifyInferTime;

        /// <summary>
        /// Worker에서 오류 발생 시 전달
        /// </summary>
        public event EventHandler<ErrorEventArgs> NotifyError;

        /// <summary>
        /// Log 전달
        /// </summary>
        public event EventHandler<LogEventArgs> NotifyLog;

        #endregion

        #region 생성자와 소멸자, Dispose

        /// <summary>
        /// AIDiagSystem component를 초기화하며,
        /// 인스턴스가 초기화될 때의 옵션을 통해 어떤 분석 파트에 대해 AI 분석을 수행할 것인지 결정
        /// (예: enableLesionSeg - 이차병변 분석, enableDescription - Text 응답, ...) 
        /// </summary>
        /// <param name="performance">분석 성능</param>
        /// <param name="modelFolder">모델 폴더</param>
        /// <param name="defaultInferWorkName">default infer work type</param>
        /// <param name="isCropped">이미지가 ROI로 잘렸는지 여부 (기본값:false)</param>
        /// <param name="enableLesionSeg">세부 병변 분석 여부 (기본값:false)</param>
        /// <param name="enableDescription">Text 응답 기능 사용 여부 (기본값:false)</param>
        /// <param name="scanPart">스캔파트</param>
        public AIDiagSystem(EnumPerformance performance = EnumPerformance.Low,
                            string modelFolder = "",
                            EnumInferWorkName defaultInferWorkName = EnumInferWorkName.Default,
                            bool isCropped = false,
                            bool enableLesionSeg = false,
                            bool enableDescription = false,
                            EnumScanParts scanPart = EnumScanParts.NotSpecified)
        {
            // Default is resolved here to a concrete task so the per-call fallback to
            // _inferTaskName never passes Default on to the workers.
            if (defaultInferWorkName == EnumInferWorkName.Default)
                _inferTaskName = EnumInferWorkName.BreastYOLO_LiverYOLO_ThyroidYOLO;
            else
                _inferTaskName = defaultInferWorkName;

            // Object 생성자로 입력받는 진단 옵션 멤버 변수들 초기화
            _isCropped = isCropped;
            _scanPart = scanPart;
            _enableDescription = enableDescription;
            _enableLesionSeg = enableLesionSeg;

            // Worked sizing for 16 logical CPUs: Maximum gives limit = min(max(round(12.8),1),8) =
            // 8 and workers = min(round(4),3) = 3; High gives min(round(9.6),4) = 4 and 2 workers;
            // Medium gives min(round(6.4),2) = 2 and 1 worker.
            int cpuNum = System.Environment.ProcessorCount;
            int num_worker = 1;
            int num_limit_cpu = 1;
            int num_cpu_pre_post = 1;

            switch (performance)
            {
                case EnumPerformance.Maximum:
                    // Math.Round uses banker's rounding, so for 5 CPUs 0.8*5 = 4.0 but for 3 CPUs
                    // 2.4 rounds to 2; Max(...,1) keeps at least one CPU on a single-core machine.
                    num_limit_cpu = Math.Min(Math.Max(Convert.ToInt32(Math.Round(cpuNum * 0.8)), 1), 8);
                    // Roughly two model CPUs per worker, capped at 3 workers.
                    num_worker = Math.Min(Math.Max(Convert.ToInt32(Math.Round(num_limit_cpu * 0.5)), 1), 3);
                    break;
                case EnumPerformance.High:
                    num_limit_cpu = Math.Min(Math.Max(Convert.ToInt32(Math.Round(cpuNum * 0.6)), 1), 4);
                    num_worker = Math.Min(Math.Max(Convert.ToInt32(Math.Round(num_limit_cpu * 0.5)), 1), 2);
                    break;
                case EnumPerformance.Medium:
                    num_limit_cpu = Math.Min(Math.Max(Convert.ToInt32(Math.Round(cpuNum * 0.4)), 1), 2);
                    num_worker = 1;
                    break;
                case EnumPerformance.Low:
                default:
                    num_limit_cpu = 1;
                    num_worker = 1;
                    break;

            }

            // The wait value passed to WorkerManager scales with the worker count, for example 3
            // workers give 48.
            int waitTime = num_worker * 16;
		    // Handlers are attached before any request can be queued, so no finish or error from a
		    // worker is missed.
		    lock (_workerLocker)
            {
                _workerManager = new WorkerManager(waitTime, num_worker, num_limit_cpu, num_cpu_pre_post, modelFolder, _inferTaskName);
                _workerManager.NotifyInferFinish += OnWorkerInferFinish;
                _workerManager.NotifyError += OnErrorOccur;
                _workerManager.NotifyLog += OnLogWrite;
            }

            // Results are kept unsorted and a topN of -1 is passed, so no top-N cut is requested.
            var useDiagResultSorting = false;
            var topNDiagResult = -1;
            lock (_resultLocker)
            {
                _resultAggregator = new ResultsAggregator(useDiagResultSorting, topNDiagResult);
                _resultAggregator.NotifyDiagFinish += OnAggregatorDiagFinish;
                _resultAggregator.NotifyLog += OnLogWrite;
            }

            // 생성 및 초기화 Log 기록
            LogHelper.InfoLog("AIDiagSystem.Started:", $"NumWorker:{num_worker}", $"ModelCpu:{num_limit_cpu}", $"CalCpu:{num_cpu_pre_post}");
        }
        /// <summary>
        /// Destructor는 비관리영역의 Worker들 소멸을 위해서 작성
        /// </summary>
        ~AIDiagSystem()
        {
            // The finalizer runs on the GC thread and still calls the full teardown, since the
            // workers hold resources the GC does not release.
            this.DoDispose();

            LogHelper.InfoLog("AIDiagSystem.Destructor");
        }

        /// <summary>
        /// Heavy한 Destructor 코드를 명시적으로 호출할 수 있도록 작성
        /// </summary>
        public void Dispose()
        {
            // DoDispose is idempotent through _disposing, so Dispose after the finalizer or twice
            // in a row does nothing more.
            this.DoDispose();

            // 이 객체에 대해서는 Destructor를 더 이상 실행하지 않도록, Garbage Collector에게 통보
            GC.SuppressFinalize(this);

            LogHelper.InfoLog("AIDiagSystem.Dispose");
        }

        #endregion

       
        #region  Properties

        /// <summary>
        /// 이미지가 ROI로 잘렸는지 여부
        /// </summary>
        public bool IsCropped 
        { 
            get { return _isCropped; }
            set { _isCropped = value; }
        }

        /// <summary>
        /// 세부 병변 분석 여부 (true일 경우, 세부 병변 분석 기능이 함께 실행됨)
        /// </summary>
        public bool EnableLesionSeg 
        { 
            get { return _enableLesionSeg; }
            set { _enableLesionSeg = value; }
        }

        /// <summary>
        /// Text 응답 기능 사용 여부
        /// </summary>
        public bool EnableDescription
        {
            get { return _enableDescription; }
            set { _enableDescription = value; }
        }

        /// <summary>
        /// Inference를 수행할 스캔 파트
        /// </summary>
        public EnumScanParts ScanPart
        {
            get { return _scanPart; }
            set { _scanPart = value; }
        }

        /// <summary>
        /// Inference 작업 종류 설정
        /// </summary>
        public EnumInferWorkName InferTaskName
        {
            get { return _inferTaskName; }
            set { _inferTaskName = value; }
        }

        /// <summary>
        /// 진단 이미지 debug 파일 저장 여부 설정
        /// </summary>
        private volatile bool _enableDebugImageWrite = false;
        /// <summary>
        /// Also flips the process-wide LogHelper flag, so the setting affects every instance, not
        /// just this one.
        /// </summary>
        public bool EnableDebugImageWrite
        {
            get { return _enableDebugImageWrite; }
            set { _enableDebugImageWrite = value; LogHelper.EnableDebugImageWrite = value; }
        }

        /// <summary>
        /// Debug log 기록 여부 설정
        /// </summary>
        private volatile bool _enableDebugLogWrite = false;
        /// <summary>
        /// Like the image flag, this sets the shared LogHelper switch for the whole process.
        /// </summary>
        public bool EnableDebugLogWrite
        {
            get { return _enableDebugLogWrite; }
            set { _enableDebugLogWrite = value; LogHelper.EnableLogWrite = value; }
        }
        #endregion
        #region AIDiagSystem 인스턴스의 Inference를 위한 public method

        /// <summary>
        /// 이미지에 대해서 AI 실시간 분석을 수행하며, 초음파 분석 결과를 1장의 이미지에 대한 결과로 Return
        /// (연산 시간이 오래 걸릴 수 있음)
        /// - 초음파 진단 Type: 단면, 1장 이미지
        /// </summary>
        /// <param name="image">분석할 이미지</param>
        /// <returns>수행된 AI 분석의 결과</returns>
        public AIDiagResultPerImg EvaluateOneImage(RawImage image)
        {
            // Uses the instance defaults read at call time; changing a property affects only later
            // requests.
            return this.EvaluateOneImage(image, _isCropped, _enableLesionSeg, _enableDescription, _scanPart, _inferTaskName);

        }

        /// <summary>
        /// 1 Slice 이미지에 대한 AI 진단을 수행하며, 진단 결과는 NotifyDiagFinish 이벤트로 수취
        /// </summary>
        /// <param name="image">분석할 이미지</param>
        /// <returns>진단 키</returns>
        public String EvaluateOneImageAsync(RawImage image)
        {
            return this.EvaluateOneImageAsync(image, _isCropped, _enableLesionSeg, _enableDescription, _scanPart, _inferTaskName);
        }

        /// <summary>
        /// 이미지 리스트에 대해서 AI 실시간 분석을 수행하며,
        /// 초음파 분석 결과를 동일한 Batch 구성의 이미지 리스트에 대한 결과로 Return
        /// (연산 시간이 오래 걸릴 수 있음)
        /// - 초음파 진단 Type: 원판/PRO, 동영상
        /// </summary>
        /// <param name="images">분석할 이미지 리스트</param>
        /// <returns>수행된 AI 분석의 결과</returns>
        public Dictionary<int, AIDiagResultPerImg> EvaluateBatchOfImages(List<RawImage> images)
        {
            return this.EvaluateBatchOfImages(images, _isCropped, _enableLesionSeg, _enableDescription, _scanPart, _inferTaskName);
        }

        /// <summary>
        /// 이미지 리스트에 대한 AI 진단을 수행하며, 진단 결과는 NotifyDiagFinish 이벤트로 수취
        /// </summary>
        /// <param name="images">분석할 이미지 리스트</param>
        /// <returns>진단 키</returns>
        public String EvaluateBatchOfImagesAsync(List<RawImage> images)
        {
            return this.EvaluateBatchOfImagesAsync(images, _isCropped, _enableLesionSeg, _enableDescription, _scanPart, _inferTaskName);
        }

        /// <summary>
        /// 이미지 리스트에 대한 AI 진단을 위한 진단 키를 생성하며,
        /// 해당 진단 키는 new file open 시 최초로 호출
        /// </summary>
        /// <param name="totalImgCount">진단 파일 전체 프레임 수</param>
        /// <returns>진단 키</returns>
        public String StartEvalutationOfMultipleImageBatches(int totalImgCount)
        {
            return this.StartEvalutationOfMultipleImageBatches(totalImgCount, _isCropped, _enableLesionSeg, _enableDescription, _scanPart, _inferTaskName);
        }
        #endregion

        #region AIDiagSystem 인스턴스의 Inference를 위한 core method

		/// <summary>
        /// 이미지에 대해서 AI 실시간 분석을 수행하며, 초음파 분석 결과를 1장의 이미지에 대한 결과로 Return
        /// (연산 시간이 오래 걸릴 수 있음)
        /// - 초음파 진단 Type: 단면, 1장 이미지
        /// </summary>
        /// <param name="image">분석할 사용자 이미지</param>
        /// <param name="scanPart">진단 대상 - Ultrasound 이미지의 장기 부위(ScanPart)</param>
        /// <param name="inferWorkName">진단 AI 종류</param>
        /// <param name="isCropped">ROI로 잘린 이미지인지 여부</param>
        /// <param name="enableLesionSeg">true일 경우, segmenation을 통해 세부 병변 분석 기능을 실행</param>
        /// <param name="enableDescription">Text 응답 기능 사용 여부</param>
        /// <returns>수행된 AI 분석의 결과</returns>
        public AIDiagResultPerImg EvaluateOneImage(RawImage image, bool isCropped, bool enableLesionSeg, bool enableDescription, EnumScanParts scanPart, EnumInferWorkName inferWorkName)
        {
            // Default means use the instance's current task, so each request resolves it before
            // logging and queuing.
            if (inferWorkName == EnumInferWorkName.Default)
                inferWorkName = _inferTaskName;

            // 함수 Parameter 확인을 위한 Log 기록
            string diagId = Guid.NewGuid().ToString();
            LogHelper.InfoLog("AIDiagSystem.EvaluateOneImage:","IsCropped:"+isCropped.ToString(), "EnableLesionSeg:" + enableLesionSeg.ToString(), "EnableDescription:" + enableDescription.ToString(), "ScanPart:" + scanPart.ToString(), "InferWorkName:" + inferWorkName.ToString(), "DiagId:" + diagId);

            // Inference가 수행될 이미지를 Debug File로 저장 설정되어 있을 경우 저장
            LogHelper.SaveDebugImages(image, diagId + "_" + diagId);

            // Only a warning: a non-Bgr image still runs. CarotidArteryPlaque is exempt from the
            // check.
            if (image.ColorType != EnumColorType.Bgr && inferWorkName != EnumInferWorkName.CarotidArteryPlaque)
            {
                NotifyLog?.Invoke(this, new LogEventArgs(EnumLogType.WARN, $"The expected image color type is Bgr(but got:{image.ColorType}) in order to reduce unnecessary image data clone."));
            }

			// Inference의 최소 기본 수행 단위인 WorkerInputBatchImages 객체 생성
            WorkerInputBatchImages workerInput;
            // For single calls the infer id equals the diag id, so the request is one diag with
            // one infer unit of one image.
            workerInput = new WorkerInputBatchImages(diagId,
                                                     diagId       , image,
                                                     isCropped    , enableLesionSeg        , enableDescription,
                                                     scanPart   , inferWorkName          , copy: false);

            // 완료 Event 초기화
            ManualResetEvent diagFinishEvent = new ManualResetEvent(false);
            // The wait event must be registered before the request is queued; otherwise a fast
            // finish could fire before TryGetValue can find it, and the caller would wait out the
            // full timeout.
            m_waitingDiagFinishEvents.TryAdd(diagId, diagFinishEvent);

            // 결과 집계 및 1:1 mapping에 대한 초기화
            lock (_resultLocker)
            {
                _resultAggregator.AddNewDiag(diagId, 1, isCropped, enableLesionSeg, enableDescription, scanPart, inferWorkName);
                _resultAggregator.AddNewInfer(diagId, diagId, 1);
            }

			// AI Inference 요청 수행
            lock (_workerLocker)
            {
                // The diag is registered before the request is queued, so a result that
                // arrives at once finds it in the aggregator.
                _workerManager.AddInferRequest(workerInput);
            }

            AIDiagResultPerImg resultPerImage = null;

            // 분석 결과가 획득될 때까지 진단 수행 Thread에 대한 Event Handling 수행
            // AI 연산 시간 초과 시, Timeout 적용
            if(!diagFinishEvent.WaitOne(_minWaitTimeForAllImages))
            {
                LogHelper.WarnLog($"AIDiagSystem.InferTimeOut", $"DiagId:{diagId}");
                NotifyLog?.Invoke(this, new LogEventArgs(EnumLogType.WARN, $"Infer time out : diagId = '{diagId}', wait time = {_minWaitTimeForAllImages} ms"));
            }

            // 분석 결과가 없다면 미리 null로 초기화된 결과가 return
            lock (_resultLocker)
            {
                // The cast assumes the aggregator returns a batch result for every diag key.
                AIDiagResultBatchImages aggregatedDiagResult = (AIDiagResultBatchImages)(_resultAggregator.GetDiagResults(diagId));
                if (aggregatedDiagResult != null)
                {
                    // 기존에는 배치 처리를 지원하기 때문에 aggregated results는 multiples per batch, 1 image
                    resultPerImage = aggregatedDiagResult.DiagResult[0];


                }
            }

            // 완료 Event 삭제
            ManualResetEvent ev;
            // Removes the key whether the wait succeeded or timed out, so late finishes raise only
            // NotifyDiagFinish.
            m_waitingDiagFinishEvents.TryRemove(diagId, out ev);

            return resultPerImage;
        }

        /// <summary>
        /// 1 Slice 이미지에 대한 AI 진단을 수행하며, 진단 결과는 NotifyDiagFinish 이벤트로 수취
        /// </summary>
        /// <param name="image">분석할 이미지</param>
        /// <param name="scanPart">진단 대상 - Ultrasound 이미지의 장기 부위(ScanPart)</param>
        /// <param name="inferWorkName">진단 AI 종류</param>
        /// <param name="isCropped">ROI로 잘린 이미지인지 여부</param>
        /// <param name="enableLesionSeg">true일 경우, segmenation을 통해 세부 병변 분석 기능을 실행</param>
        /// <param name="enableDescription">Text 응답 기능 사용 여부</param>
        /// <returns>진단 키</returns>
        public String EvaluateOneImageAsync(RawImage image, bool isCropped, bool enableLesionSeg, bool enableDescription, EnumScanParts scanPart, EnumInferWorkName inferWorkName)
        {
            if (inferWorkName == EnumInferWorkName.Default)
                inferWorkName = _inferTaskName;

            // 함수 Parameter 확인을 위한 Log 기록
            string diagId = Guid.NewGuid().ToString();
            LogHelper.InfoLog("AIDiagSystem.EvaluateOneImageAsync:","IsCropped:" + isCropped.ToString(), "EnableLesionSeg:" + enableLesionSeg.ToString(), "EnableDescription:" + enableDescription.ToString(), "ScanPart:" + scanPart.ToString(), "InferWorkName:" + inferWorkName.ToString(), "DiagId:" + diagId);

            // Inference가 수행될 이미지를 Debug File로 저장 설정되어 있을 경우 저장
            LogHelper.SaveDebugImages(image, diagId + "_" + diagId);

            // Inference의 최소 기본 수행 단위인 WorkerInputBatchImages 객체 생성
            WorkerInputBatchImages workerInput;
            // copy true (the caller keeps its own image) and no wait event; the caller collects
            // the result from NotifyDiagFinish by the returned key.
            workerInput = new WorkerInputBatchImages(diagId,
                                                     diagId       , image,
                                                     isCropped    , enableLesionSeg        , enableDescription,
                                                     scanPart   , inferWorkName          , copy: true);

            // 결과 집계 및 1:1 mapping에 대한 초기화
            lock (_resultLocker)
            {
                _resultAggregator.AddNewDiag(diagId, 1, isCropped, enableLesionSeg, enableDescription, scanPart, inferWorkName);
                _resultAggregator.AddNewInfer(diagId, diagId, 1);
            }

			// AI Inference 요청 수행
            lock (_workerLocker)
            {
                _workerManager.AddInferRequest(workerInput);
            }

            return diagId;
        }

        /// <summary>
        /// 이미지 리스트에 대한 AI 진단을 수행하며, 해당 진단 결과는 주어진 Key없이 진단 결과를 return
        /// </summary>
        /// <param name="images">분석할 이미지 리스트</param>
        /// <param name="scanPart">진단 대상 - Ultrasound 이미지의 장기 부위(ScanPart)</param>
        /// <param name="inferWorkName">진단 AI 종류</param>
        /// <param name="isCropped">ROI로 잘린 이미지인지 여부</param>
        /// <param name="enableLesionSeg">true일 경우, segmenation을 통해 세부 병변 분석 기능을 실행</param>
        /// <param name="enableDescription">Text 응답 기능 사용 여부</param>
        /// <returns>수행된 AI 분석의 결과</returns>
        public Dictionary<int, AIDiagResultPerImg> EvaluateBatchOfImages(List<RawImage> images, bool isCropped, bool enableLesionSeg, bool enableDescription, EnumScanParts scanPart, EnumInferWorkName inferWorkName)
        {
            if (inferWorkName == EnumInferWorkName.Default)
                inferWorkName = _inferTaskName;

            // 함수 Parameter 확인을 위한 Log 기록
            string diagId = Guid.NewGuid().ToString();
            LogHelper.InfoLog("AIDiagSystem.EvaluateBatchOfImages:" , "ImageCount:" + images.Count.ToString() ,"IsCropped:"+isCropped.ToString(), "EnableLesionSeg:" + enableLesionSeg.ToString(), "EnableDescription:" + enableDescription.ToString(), "ScanPart:" + scanPart.ToString(), "InferWorkName:" + inferWorkName.ToString(), "DiagId:" + diagId);

            // Inference가 수행될 이미지를 Debug File로 저장 설정되어 있을 경우 저장
            foreach (var img in images)
                LogHelper.SaveDebugImages(img, diagId + "_" + diagId);


			// Inference의 최소 기본 수행 단위인 WorkerInputBatchImages 객체 생성            
            WorkerInputBatchImages workerInput;

            // The whole list goes to the workers as one infer unit whose infer id equals the diag
            // id.
            workerInput = new WorkerInputBatchImages(diagId,
                                                         diagId   , images,
                                                         isCropped, enableLesionSeg        , enableDescription,
                                                         scanPart , inferWorkName          , copy: false);

            // 완료 Event 초기화
            var diagFinishEvent = new ManualResetEvent(false);
            m_waitingDiagFinishEvents.TryAdd(diagId, diagFinishEvent);

            // 결과 집계 및 1:1 mapping에 대한 초기화
            int num_images = images.Count;

            lock (_resultLocker)
            {
                _resultAggregator.AddNewDiag(diagId, num_images, isCropped, enableLesionSeg, enableDescription, scanPart, inferWorkName);
                _resultAggregator.AddNewInfer(diagId, diagId, num_images);
            }

            // AI Inference 요청 수행
            lock (_workerLocker)
            {
                _workerManager.AddInferRequest(workerInput);
            }

            Dictionary<int, AIDiagResultPerImg> resultsPerImage = new Dictionary<int, AIDiagResultPerImg>();

            // 분석 결과가 획득될 때까지 진단 수행 Thread에 대한 Event Handling 수행
            int maxWaitTime = Math.Max(num_images * _maxWaitTimeForOneImage, _minWaitTimeForAllImages);
            if (!diagFinishEvent.WaitOne(maxWaitTime))
            {
                LogHelper.WarnLog($"AIDiagSystem.InferTimeOut:", $"DiagId:{diagId}");
                NotifyLog?.Invoke(this, new LogEventArgs(EnumLogType.WARN, $"Infer time out : diagId = '{diagId}', wait time = {maxWaitTime} ms"));
            }

            lock (_resultLocker)
            {
                AIDiagResultBatchImages aggregatedDiagResult = (AIDiagResultBatchImages)(_resultAggregator.GetDiagResults(diagId));
                if (aggregatedDiagResult != null)
                    resultsPerImage = aggregatedDiagResult.DiagResult;
            }
            // 완료 Event 삭제
            ManualResetEvent ev;
            m_waitingDiagFinishEvents.TryRemove(diagId,out ev);

            // 분석 결과가 없다면, 미리 초기화된 빈 결과가 return
            return resultsPerImage;
        }

		/// <summary>
        /// 이미지 리스트에 대한 AI 진단을 수행하며, 진단 결과는 NotifyDiagFinish 이벤트로 수취
        /// </summary>
        /// <param name="images">분석할 이미지</param>
        /// <param name="scanPart">진단 대상 - Ultrasound 이미지의 장기 부위(ScanPart)</param>
        /// <param name="inferWorkName">진단 AI 종류</param>
        /// <param name="isCropped">ROI로 잘린 이미지인지 여부</param>
        /// <param name="enableLesionSeg">true일 경우, segmenation을 통해 세부 병변 분석 기능을 실행</param>
        /// <param name="enableDescription">Text 응답 기능 사용 여부</param>
        /// <returns>진단 키</returns>
        public String EvaluateBatchOfImagesAsync(List<RawImage> images, bool isCropped, bool enableLesionSeg, bool enableDescription, EnumScanParts scanPart, EnumInferWorkName inferWorkName)
        {
            if (inferWorkName == EnumInferWorkName.Default)
                inferWorkName = _inferTaskName;

            // 함수 Parameter 확인을 위한 Log 기록
            string diagId = Guid.NewGuid().ToString();
            LogHelper.InfoLog("AIDiagSystem.EvaluateBatchOfImagesAsync:","ImageCount:" + images.Count.ToString(),"IsCropped:"+isCropped.ToString(), "EnableLesionSeg:" + enableLesionSeg.ToString(), "EnableDescription:" + enableDescription.ToString(), "ScanPart:" + scanPart.ToString(), "InferWorkName:" + inferWorkName.ToString(), "DiagId:" + diagId);

            // Inference가 수행될 이미지를 Debug File로 저장 설정되어 있을 경우 저장
            foreach (var img in images)
                LogHelper.SaveDebugImages(img, diagId + "_" + diagId);

			// Inference의 최소 기본 수행 단위인 WorkerInputBatchImages 객체 생성            
            WorkerInputBatchImages workerInput;
            workerInput = new WorkerInputBatchImages(diagId,
                                                         diagId   , images,
                                                         isCropped, enableLesionSeg        , enableDescription,
                                                         scanPart , inferWorkName          , copy: true);

            // 결과 집계 및 1:1 mapping에 대한 초기화
            int num_images = images.Count;

            lock (_resultLocker)
            {
                _resultAggregator.AddNewDiag(diagId, num_images, isCropped, enableLesionSeg, enableDescription, scanPart, inferWorkName);
                _resultAggregator.AddNewInfer(diagId, diagId, num_images);
            }

			// AI Inference 요청 수행
            lock (_workerLocker)
            {
                _workerManager.AddInferRequest(workerInput);
            }

            return diagId;
        }

        /// <summary>
        /// 이미지 리스트에 대한 AI 진단을 위한 진단 키를 생성하며,
        /// 해당 진단 키는 new file open 시 최초로 호출
        /// </summary>
        /// <param name="totalImgCount">진단 파일 전체 프레임 수</param>
        /// <param name="scanPart">진단 대상 - Ultrasound 이미지의 장기 부위(ScanPart)</param>
        /// <param name="inferWorkName">진단 AI 종류</param>
        /// <param name="isCropped">ROI로 잘린 이미지인지 여부</param>
        /// <param name="enableLesionSeg">true일 경우, segmenation을 통해 세부 병변 분석 기능을 실행</param>
        /// <param name="enableDescription">Text 응답 기능 사용 여부</param>
        /// <returns>진단 키</returns>
        public String StartEvalutationOfMultipleImageBatches(int totalImgCount, bool isCropped, bool enableLesionSeg, bool enableDescription, EnumScanParts scanPart, EnumInferWorkName inferWorkName)
        {
            if (inferWorkName == EnumInferWorkName.Default)
                inferWorkName = _inferTaskName;

            // 함수 Parameter 확인을 위한 Log 기록
            string diagId = Guid.NewGuid().ToString();
            LogHelper.InfoLog("AIDiagSystem.StartEvalutationOfMultipleImageBatches:"
                , "TotalImageCount:" + totalImgCount.ToString(), "IsCropped:" + isCropped.ToString(), "EnableLesionSeg:" + enableLesionSeg.ToString(), "EnableDescription:" + enableDescription.ToString()
                , "ScanPart:" + scanPart.ToString(), "InferWorkName:" + inferWorkName.ToString(), "DiagId:" + diagId);

            // 결과 집계 및 1:1 mapping에 대한 초기화
            lock (_resultLocker)
            {
                // Only the diag is registered, with the expected frame total. The frames arrive
                // later through PushOneBatchOfImagesAsync under the same key.
                _resultAggregator.AddNewDiag(diagId, totalImgCount, isCropped, enableLesionSeg, enableDescription, scanPart, inferWorkName);
            }

            return diagId;
        }
        #endregion

        #region AIDiagSystem 인스턴스의 Inference를 위한 class method
		/// <summary>
        /// 진단 키에 해당하는 shot 별 이미지에 대한 AI 진단을 수행하며, 결과는 GetEvaluationsOfPushedMultipleImageBatches 함수를 통해 전달한다.
        /// </summary>
        /// <param name="diagId">진단 키</param>
        /// <param name="images">Batch 이미지 리스트</param>
        public void PushOneBatchOfImagesAsync(String diagId, List<RawImage> images)
        {
            // These defaults apply only if the aggregator lookups leave them unchanged; the
            // options stored at Start win over any instance property changed since then.
            bool isCropped           = false;
            bool enableLesionSeg     = false;
            bool enableDescription   = false;
            EnumScanParts scanPart   = EnumScanParts.NotSpecified;
            EnumInferWorkName inferWorkName = EnumInferWorkName.Default;
            lock (_resultLocker)
            {
                isCropped         = _resultAggregator.GetIsCropped(diagId);
                enableLesionSeg   = _resultAggregator.GetEnableLesionSeg(diagId);
                enableDescription = _resultAggregator.GetEnableDescription(diagId);
                scanPart          = _resultAggregator.GetScanPart(diagId);
                inferWorkName     = _resultAggregator.GetInferTaskName(diagId);
            }

			// 함수 Parameter 확인을 위한 Log 기록
			String inferId = Guid.NewGuid().ToString();
            LogHelper.InfoLog("AIDiagSystem.PushOneBatchOfImagesAsync:" , "DiagId:" + diagId , "InferId:" + inferId , "ImageCount:" + images.Count.ToString());

            // Inference가 수행될 이미지를 Debug File로 저장 설정되어 있을 경우 저장
            foreach (var img in images)
                LogHelper.SaveDebugImages(img, diagId + "_" + inferId);

			// Inference 요청
            WorkerInputBatchImages workerInput;
            workerInput = new WorkerInputBatchImages(diagId,
                                                     inferId    , images,
                                                     isCropped  , enableLesionSeg        , enableDescription,
                                                     scanPart   , inferWorkName          , copy: true);

            // 결과 집계 및 1:1 mapping에 대한 초기화
            lock (_resultLocker)
            {
                // The unit is registered before the request is queued, so its result always
                // finds it and an over-push throws before anything is queued; the count checked
                // by GetEvaluations… grows by images.Count.
                _resultAggregator.AddNewInfer(diagId, inferId, images.Count);
            }

            lock (_workerLocker)
            {
                _workerManager.AddInferRequest(workerInput);
            }
        }

		/// <summary>
        /// 진단 키에 해당하는 Push된 이미지들의 진단 결과를 return
		/// </summary>
        /// <param name="diagId">진단 키</param>
        /// <returns>이미지 별 진단 결과</returns>
        public Dictionary<int, AIDiagResultPerImg> GetEvaluationsOfPushedMultipleImageBatches(String diagId)
        {
            // 함수 Parameter 확인을 위한 Log 기록
            LogHelper.InfoLog("AIDiagSystem.GetEvaluationsOfPushedMultipleImageBatches:" , "DiagId:" + diagId);

            Dictionary<int, AIDiagResultPerImg>                 resultsPerImage = new Dictionary<int, AIDiagResultPerImg>();
            Dictionary<int, Dictionary<string, int>> imagesInfos = new Dictionary<int, Dictionary<string, int>>();

            // 완료 Event 초기화
            ManualResetEvent diagFinishEvent = new ManualResetEvent(false);
            // The event is registered before the finish check, so a finish that lands between the
            // check and the wait still releases it.
            m_waitingDiagFinishEvents.TryAdd(diagId, diagFinishEvent);

            bool isFinished = false;
            int numTotalInferUnits = 0;
            int numExistedInferUnits = 0;

            lock(_resultLocker)
            {
                // Already-finished diags skip the wait entirely.
                if (_resultAggregator.GetIsFinish(diagId))
                {
                    isFinished = true;
                }

                numTotalInferUnits = _resultAggregator.GetNumInferUnits(diagId);
                numExistedInferUnits = _resultAggregator.GetNumExistedInferUnits(diagId);
            }

            ManualResetEvent ev;
            // Pushing fewer frames than declared at Start throws instead of blocking for the full
            // timeout; the wait event is removed first so the key does not linger.
            if (numExistedInferUnits < numTotalInferUnits)
            {
                m_waitingDiagFinishEvents.TryRemove(diagId, out ev);
                LogHelper.ErrorLog("AIDiagSystem.NotEnoughPushedInferUints:", "DiagId:" + diagId);
                throw new ArgumentOutOfRangeException("diagId",
                    $"{numTotalInferUnits} images should be pushed into AIDiagSystem with the specific diagId of :{diagId} before the call of GetEvaluationsOfPushedMultipleImageBatches, but only {numExistedInferUnits} was pushed.");

            }

            // 분석 결과가 획득될 때까지 진단 수행 Thread에 대한 Event Handling 수행
            if (!isFinished)
            {
                // AI 연산 시간 초과 시, Timeout 적용
                int maxWaitTime = Math.Max(numTotalInferUnits * _maxWaitTimeForOneImage, _minWaitTimeForAllImages);
                if(!diagFinishEvent.WaitOne(maxWaitTime))
                {
                    LogHelper.WarnLog($"AIDiagSystem.InferTimeOut:", $"DiagId:{diagId}");
                    NotifyLog?.Invoke(this, new LogEventArgs(EnumLogType.WARN, $"Infer time out : diagId = '{diagId}', wait time = {maxWaitTime} ms"));
                }
            }

            // 분석 결과가 없다면, 미리 초기화된 빈 결과가 사용됨
            lock(_resultLocker)
            {
                AIDiagResultBatchImages aggregatedDiagResult = (AIDiagResultBatchImages)(_resultAggregator.GetDiagResults(diagId));
                if(aggregatedDiagResult != null)
                {
                    resultsPerImage = aggregatedDiagResult.DiagResult;
                    imagesInfos     = aggregatedDiagResult.ImagesInfos;
                }

            }

            // 완료 Event 삭제
            m_waitingDiagFinishEvents.TryRemove(diagId, out ev);

            // DiagResult 수정 후처리
            DetectResultPostProcessing resultPostProc = new DetectResultPostProcessing();

            // Merged batch results are post-processed using the per-image info the aggregator
            // collected; empty dictionaries are passed when nothing was aggregated.
            return resultPostProc.ResultPostProcessForMultipleImageBatches(resultsPerImage, imagesInfos);
        }

       #endregion

        #region static class method

        /// <summary>
        /// Fixed list of breast, liver and thyroid detect modules; the list is newly built on each
        /// call.
        /// </summary>
        public static List<EnumAIModuleNames> GetValidModuleNamesForVclound()
        {
            return new List<EnumAIModuleNames> { EnumAIModuleNames.BreastLesionDetectBIRADS
                , EnumAIModuleNames.LiverLesionDetect
                , EnumAIModuleNames.ThyroidLesionDetect };
        }

        #endregion

        #region private Methods
        private void OnWorkerInferFinish(Object sender, InferFinishEventArgs e)   
        {
             // Infer 성공 Log 기록
            LogHelper.InfoLog("AIDiagSystem.InferFinish:", "DiagId:" + e.WorkerResult.DiagId, "InferId:" + e.WorkerResult.InferId);

            // Results that arrive after disposal began are dropped, because _resultAggregator may
            // already be null.
            if(!_disposing)
            {
                // Worker의 이미지 분석 결과를 Aggregator 객체에 적재
                lock (_resultLocker)
                {
                    _resultAggregator.AddInferResult(e.WorkerResult);
                }

                // 분석 시간 event
                NotifyInferTime?.Invoke(this, new InferTimeEventArgs(e.InferSize, e.TimeElapsed));
            }
        }

        private void OnErrorOccur(Object sender, ErrorEventArgs e) 
        {
            if(!_disposing)
                NotifyError?.Invoke(this, e);
        }

        private void OnLogWrite(object sender, LogEventArgs e)
        {
            // The event is re-raised with this instance as sender, so subscribers never see the
            // inner worker or aggregator objects.
            NotifyLog?.Invoke(this, new LogEventArgs(e.LogType, e.Msg));
        }

        /// <summary>
        /// Raised from the aggregator, typically on a worker thread. It releases any synchronous
        /// waiter first, then notifies subscribers.
        /// </summary>
        private void OnAggregatorDiagFinish(IAIDiagResult result) 
        {
            // 진단 완료 Log 기록
            LogHelper.InfoLog("AIDiagSystem.DiagFinish:", "DiagId:'" + result.DiagId);

            if(!_disposing)
            {
                // 동기 진단을 위해 waiting Event 전달
                ManualResetEvent ev;
                // Only synchronous callers have a registered event; async keys skip straight to
                // the notification.
                if (m_waitingDiagFinishEvents.TryGetValue(result.DiagId, out ev))
                {
                    ev.Set();
                }

                // 진단 완료 event 전달
                NotifyDiagFinish?.Invoke(result);
            }
        }

        /// <summary>
        /// 소멸자 및 Dispose 구문에서 수행하는 자원 해제를 위한 함수로, _disposing으로 이후의 event 처리를 막음.
        /// DiagSystem의 경우, WorkerManager, ResultsAggregator 인스턴스의 해제.
        /// </summary>
        private void DoDispose()
        {
            // Check-then-set on a volatile flag; two concurrent disposers could both pass this
            // check, and the null checks below keep the second pass from acting on released
            // objects.
            if (!_disposing)
            {
                _disposing = true;
                

                // 1. Infer를 수행하는 Worker 객체 해제
                lock (_workerLocker)
                {
                    if (_workerManager != null)
                    {
                        // Workers are disposed before the aggregator, so no new results reach an
                        // aggregator that is already released.
                        _workerManager.Dispose();
                        _workerManager.NotifyInferFinish -= OnWorkerInferFinish;
                        _workerManager.NotifyError -= OnErrorOccur;
                        _workerManager.NotifyLog -= OnLogWrite;
                        _workerManager = null;
                    }
                }

                // 2. 진단 결과를 통합하는 Aggregator 해제
                lock(_resultLocker)
                {
                    if(_resultAggregator != null)
                    {
                        _resultAggregator.Dispose();
                        _resultAggregator.NotifyDiagFinish -= OnAggregatorDiagFinish;
                        _resultAggregator.NotifyLog -= OnLogWrite;
                        _resultAggregator = null;
                    }
                }
            }
        }
        #endregion

       
    }
}

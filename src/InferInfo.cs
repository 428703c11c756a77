/*
 * Records one infer: its id, the diagnosis-wide indexes that its batch positions map to, and the
 * worker result once it arrives. DiagInfo creates it on registration and fills it through
 * SetInferResult.
 */
using AI.DiagSystem.Workers.WorkerResults;
using System;
using System.Collections.Generic;

namespace AI.DiagSystem
{
    public class InferInfo
    {
        private string _inferId;

        //在Batch推理中，一次Infer相当于一次NetFowardWork,因此一个infer对应着总的AIDiagResult对象中的多个单张图像结果
        //_indexs即成为这些单张图像结果在总的AIDiagResult对象中的各自索引值
        private List<int> _indexs;//_indexs是一个List，形如：
                                  // _indexs=[0]=3,[1]=5,
                                  //意味着此次推理批量结果中第一个图像结果为"diag中的第3个图像推理结果"
                                  //第二个图像结果为"diag中的第5个图像推理结果"

        private volatile bool _inferFinished;
        private IWorkerResult _inferResult;

        public bool InferFinished => _inferFinished;

        public IWorkerResult InferResult => _inferResult;

        public string InferId
        {
            get
            {
                return _inferId;
            }

            protected set
            {
                if (string.IsNullOrEmpty(value))
                {
                    throw new ArgumentNullException("InferId", "Unexpected value for a InferId.");
                }

                _inferId = value;
            }
        }

        public List<int> Indexs => _indexs;

        public InferInfo(string inferId, List<int> indexs)
        {
            // Goes through the property setter, so a null or empty id throws
            // ArgumentNullException.
            this.InferId = inferId;
            this._indexs = indexs;

            this._inferResult = null;
            this._inferFinished = false;
        }

        public void SetInferResult(IWorkerResult result)
        {
            // A null result is ignored: InferFinished stays as it was and InferResult keeps any
            // earlier value.
            if (result == null)
            {
                return;
            }

            _inferResult = result;
            _inferFinished = true;
        }
    }
}

/*
 * Runs a fixed pool of CalCore workers over a list of inputs and keeps each result under its input
 * index. Run queues every index and starts a background feed loop that picks an idle worker
 * round-robin, hands it the next queued index, and reschedules itself while indexes remain. Worker
 * finish events store results and restart feeding if work is left; overtime events abort the
 * worker, requeue its index and restart feeding. The feeding lock and status keep a new feed loop
 * from starting while one is marked as executing. _busing clears only once no worker runs and
 * every input has a result, after which GetResults can be called.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.IO;

using AI.Common.Log;

namespace AI.DiagSystem.Workers.Tasks {
	public class ParallelCalCore<T,TResult> where T: class {
		private readonly int _numCalCore;
		private readonly int _timeOutMilliseconds;
		/// <summary>
		/// Workers are keyed 0 to numCore-1, which the feed loop and the dispose and finish scans
		/// rely on.
		/// </summary>
		private ConcurrentDictionary<int,CalCore<T,TResult>> _calCores = new ConcurrentDictionary<int, CalCore<T,TResult>>();
		private volatile bool _busing;
		public bool Busing { get { return _busing; } }
		private volatile bool _disposing;
		private List<T> _inputs = new List<T>();
		/// <summary>
		/// Input indexes waiting for a worker; an overtime puts the timed-out index back here.
		/// </summary>
		private ConcurrentQueue<int> _waitingIndexs = new ConcurrentQueue<int>();
		/// <summary>
		/// Start point of the next idle-worker search, so work rotates across the pool instead of
		/// always going to worker 0.
		/// </summary>
		private int _nextCalCoreInd;
		private volatile ExecutingStatus _feedingStatus = new ExecutingStatus();
		private readonly object _feedingLocker = new object();
		/// <summary>
		/// Results by input index; only the first result stored for an index is kept.
		/// </summary>
		private ConcurrentDictionary<int,TResult> _results = new ConcurrentDictionary<int, TResult>();

		public event EventHandler<ErrorEventArgs> NotifyError;

		/// <summary>
		/// timeOutMilliseconds is passed to every CalCore.Run call, and each worker reports finish,
		/// error and overtime back through the handlers attached here.
		/// </summary>
		public ParallelCalCore( int numCore, Func<T,TResult> calFunc , int timeOutMilliseconds ) {
			_timeOutMilliseconds = timeOutMilliseconds;
			_numCalCore = numCore;
			for ( int i=0 ; i<numCore ; i++ ) {
				CalCore<T,TResult> calCore = new CalCore<T,TResult>( calFunc );
				if ( !_calCores.TryAdd( i , calCore ) ) {
					throw new Exception( $"Failed at adding ({i},{calFunc}) into {nameof(_calCores)}." );
				}
				calCore.NotifyCalFinish += OnCalFinish;
				calCore.NotifyError += OnErrorOccur;
				calCore.NotifyOverTime += OnCalOverTime;
			}
			_busing = false;
		}

		public void Dispose() {
			DoDispose();
			LogHelper.InfoLog( nameof(ParallelCalCore<T,TResult>) + "." + nameof(Dispose) );
		}

		/// <summary>
		/// Throws while a previous run is still busy. The results of the previous run are dropped,
		/// indexes are queued before _busing is set, and feeding starts only if no feed loop is
		/// already running.
		/// </summary>
		public void Run( List<T> inputs ) {
			if( _busing ) {
				throw new Exception( "CalCore busing." );
			}
			// The list is held by reference, so the caller should not change it until the run
			// finishes.
			_inputs = inputs;
			_results.Clear();
			for( int i=0 ; i<inputs.Count ; i++ ) {
				_waitingIndexs.Enqueue( i );
			}
			_busing = true;
			LogHelper.InfoLog( nameof(CalCore<T,TResult>) + " Run" );
			lock( _feedingLocker ) {
				if(!_feedingStatus.Executing) {
					_feedingStatus.Reset();
					FeedCalCore();
				}
			}
		}


		/// <summary>
		/// Reads keys 0..Count-1 in order, so item i matches inputs[i]: if three inputs finish in
		/// the order 2, 0, 1, the list still comes back as results 0, 1, 2.
		/// </summary>
		public List<TResult> GetResults() {
			if( _results.Count < _inputs.Count ) {
				throw new Exception( $"Failed to get result from calcore." +
					$"only get {_results.Count} results, but the input images has {_inputs.Count} values." );
			}
			List<TResult> calResults = new List<TResult>();
			for( int i=0 ; i<_results.Count ; i++ ) { 
				TResult result;
				if ( !_results.TryGetValue( i , out result ) ) {							
					throw new Exception( $"Failed at getting {i} from {nameof(_results)}." );
				}
				calResults.Add( result );
			}
			return calResults;
		}


		/* private methods */

		// calCore池的状态应当为队列，向calCore池添加任务时，不断的入队出队，保证线程池的正常运行，且无线程闲置。
		// 因此需要监听线程的返回事件或者异常返回
		private void FeedCalCore() {
			Task.Run( () => {
				try{
					// Once disposing starts, no more work is handed out; the status is still Set
					// so the loop is no longer marked as executing.
					if( _disposing ) {
						_feedingStatus.Set();
						return;
					}
					if( _waitingIndexs.Count<=0 ) {
						// 当前没有需要执行的任务，释放feedCalCore的执行锁
						_feedingStatus.Set();
						return;
					}
					// 寻找CalCore池中是否有可用的线程
					int freeWorkerInd = -1;
					for( int i=0 ; i<_numCalCore ; i++ ) {
						// Example with 3 workers and _nextCalCoreInd 2: p runs 2, 0, 1; if worker
						// 2 is idle the next search starts at 3, which the modulo wraps back to 0.
						int p = (i+_nextCalCoreInd) % _numCalCore;
						CalCore<T,TResult> calCore;
						if ( !_calCores.TryGetValue( p , out calCore ) ) {
							_feedingStatus.Set();
							return;
						}
						if( !calCore.Runing ) {
							freeWorkerInd = p;
							_nextCalCoreInd = p+1;
							break;
						}
					}

					if( freeWorkerInd==-1 ) {
						// 当前线程池没有可用的计算线程，释放feedCalCore的执行锁
						LogHelper.InfoLog( $"{nameof(CalCore<T,TResult>)} {nameof(FeedCalCore)} No free worker" );
						_feedingStatus.Set();
						return;
					}

					int currentInputIndex = -1;
					// The queue can be emptied between the count check above and this dequeue, so
					// a failed dequeue just ends the loop.
					if ( !_waitingIndexs.TryDequeue( out currentInputIndex ) ) {
						_feedingStatus.Set();
						return;
					}
					
					if( currentInputIndex<0 || currentInputIndex>=_inputs.Count ) {
						throw new ArgumentOutOfRangeException( "currentIndex" , 
							$"Index should be in the range of 0 to {_inputs.Count-1}, but got:{currentInputIndex}" );
					}

					T input = _inputs[ currentInputIndex ];

					CalCore<T,TResult> freeCalCore;
					if( !_calCores.TryGetValue( freeWorkerInd , out freeCalCore ) ) {
						throw new ArgumentOutOfRangeException( nameof(freeWorkerInd) , 
							$"Index should be in the range of 0 to {_calCores.Count-1}, but got:{freeWorkerInd}" );
					}

					freeCalCore.ResetStatus();
					freeCalCore.Run( currentInputIndex, input , _timeOutMilliseconds );

					// The nested FeedCalCore queues a new task and this one returns, so the loop
					// does not grow the stack, and the status stays unset across the hop.
					if( _waitingIndexs.Count>0 && !_disposing ) {
						// 计算线程未结束，线程等待
						Thread.Sleep( 1 );
						// 仍然存在未计算的数据，尝试再次添加计算线程
						// 几乎不存在线程同时操作 _waitingIndexs 的情况， 
						// 不加锁，执行递归操作
						FeedCalCore();
					} else {
						// _waitingIndexs.Count==0 最后一个计算线程
						_feedingStatus.Set();
					}
				} catch( Exception exp ) {
					_feedingStatus.Set();
					NotifyError?.Invoke( this , new ErrorEventArgs( exp ) );
				}
			});
		}

		private void DoDispose() {
			if( !_disposing ) {
				// Set first so that a running feed loop stops handing out work while the workers
				// are torn down.
				_disposing = true;
				for( int i=0 ; i<_calCores.Count ; i++ ) {
					CalCore<T,TResult> calCore;
					if( _calCores.TryGetValue( i , out calCore ) ) {
						// Handlers are detached before each abort so events raised by a dying
						// worker are not handled.
						calCore.NotifyCalFinish -= OnCalFinish;
						calCore.NotifyError -= OnErrorOccur;
						calCore.NotifyOverTime -= OnCalOverTime;
						calCore.AbortThread();
					}
				}
				_calCores.Clear();
			}
		}

		/// <summary>
		/// Duplicate finishes for one index, such as a late one after an overtime requeue, keep the
		/// first result.
		/// </summary>
		private void OnCalFinish( object sender , CalFinishEventArgs<TResult> e ) {
			if( !_results.ContainsKey( e.Index ) ) {
				_results.TryAdd( e.Index , e.Result );
			}
			CalCore<T,TResult> worker = (CalCore<T,TResult>)sender;
			worker.SetStatus();
			// While indexes remain, a finishing worker restarts feeding only if no loop is marked
			// as executing.
			if( _waitingIndexs.Count>0 ) {
				// Checked and set under the lock, so two workers finishing together start one feed
				// loop, not two.
				lock( _feedingLocker ) {
					if( !_feedingStatus.Executing && !_disposing ) {
						_feedingStatus.Reset();
						FeedCalCore();
					}
				}
			} else {
				bool stillRuning = false;
				for( int i=0 ; i<_calCores.Count ; i++ ) {
					CalCore<T,TResult> calCore;
					if( _calCores.TryGetValue( i , out calCore ) && calCore.Runing ) {
						stillRuning = true;
						break;
					}
				}
				// 全部计算线程执行完毕
				if( !stillRuning && _results.Count ==_inputs.Count ) {
					_busing = false;
				}
			}
		}

		private void OnErrorOccur( object sender , ErrorEventArgs e ) {
			NotifyError?.Invoke( this , e );
		}

		/// <summary>
		/// The worker is reused: handlers come off during the abort and go back on, its index is
		/// requeued, and feeding restarts unless a loop is already running.
		/// </summary>
		private void OnCalOverTime( object sender , EventArgs e ) {
			// 记录当前计算失败的index，重新将该index加入计算队列
			LogHelper.InfoLog( nameof(CalCore<T,TResult>) + " CalOverTime" , Environment.StackTrace );

			CalCore<T,TResult> failedWorker = (CalCore<T,TResult>)sender;
			failedWorker.NotifyError -= OnErrorOccur;
			failedWorker.NotifyCalFinish -= OnCalFinish;
			failedWorker.NotifyOverTime -= OnCalOverTime;
			failedWorker.AbortThread();
			failedWorker.NotifyError += OnErrorOccur;
			failedWorker.NotifyCalFinish += OnCalFinish;
			failedWorker.NotifyOverTime += OnCalOverTime;
			_waitingIndexs.Enqueue( failedWorker.CurrentIndex );
			failedWorker.SetStatus();
			lock( _feedingLocker ) {
				if(!_feedingStatus.Executing ) {
					_feedingStatus.Reset();
					FeedCalCore();
				}
			}
		}

	}
}

/*
 * Provides a paging extension for sequences, a list wrapper that exposes its items and holds an
 * unmatched-item callback, and one shared performance logger reached through PerformanceManager. A
 * caller starts a job with Start, runs tasks inside it with StartTask and StopTask, and ends the
 * job with Stop. Task counters are reset by each StartTask and added into the job totals by
 * StopTask, so Stop reports totals only from tasks that were stopped. Every message goes to
 * ATRLiteManager.Logger at debug level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

  
using ValviVik.ATR.Data;
using System.Diagnostics;

namespace ValviVik.ATR.BOL
{
    public static class Utilities
    {
        /// <summary>
        /// Splits the sequence into consecutive pages of pageSize items. The loop runs
        /// Count()/pageSize + 1 times so that a partial last page is included: 10 items with size 4
        /// give i = 0, 1, 2 and pages of 4, 4 and 2. With 8 items the third pass yields an empty
        /// page, and the Count check skips it. A pageSize of 0 throws DivideByZeroException. The
        /// source is enumerated again for Count, Skip and Take on each page, so it must give the
        /// same items every time it is enumerated.
        /// </summary>
        public static IEnumerable<IEnumerable<T>> Paged<T>(this IEnumerable<T> someEnumerable, int pageSize)
        {
            for (int i = 0; i <= someEnumerable.Count() / pageSize; i++)
            {
                IEnumerable<T> page = someEnumerable.Skip(i * pageSize).Take(pageSize);
                if (page.Count() > 0)
                {
                    yield return page;
                }
            }
        }



      /// <summary>
      /// This is a settable static field, not a property, so assigning it replaces the logger seen
      /// by every caller that reads it afterwards.
      /// </summary>
      public static PerformanceLogger PerformanceManager = SingletonPerformanceStopWatch._instance;
  

        /// <summary>
        /// Gives wrapped lists of any element type one common base type with the Unmatched and
        /// Matched operations.
        /// </summary>
        public abstract class MergableList 
        {
            public abstract void Unmatched();
            public abstract void Matched(params object[] matchedItems);
        }

        /// <summary>
        /// Wraps an existing sequence without copying it, and the callback is kept in the protected
        /// _unmatched field where subclasses can reach it.
        /// </summary>
        public class MergableList<T> : MergableList, IEnumerable<T>
        {
            protected IEnumerable<T> _theList;
            protected Action<T> _unmatched;

            public MergableList(IEnumerable<T> list, Action<T> unmatched)
            {
                _theList = list;
                _unmatched = unmatched;
            } 

            /// <summary>
            /// Both enumerators hand back the wrapped sequence's own enumerator, so changes to that
            /// sequence show up here. The method is virtual so subclasses can replace the
            /// enumeration.
            /// </summary>
            public virtual  IEnumerator<T> GetEnumerator()
            {
               return  _theList.GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return _theList.GetEnumerator();
            }


            public override void Unmatched()
            {
            }

            public override void Matched(params object[] matchedItems)
            {
                throw new NotImplementedException();
            }


        }

        class SingletonPerformanceStopWatch
        {
            //
            // Explicit static constructor to tell C# compiler
            // not to mark type as beforefieldinit
            //
            static SingletonPerformanceStopWatch()
            {
            }

            /// <summary>
            /// The type initializer runs once per process, so every reader of PerformanceManager
            /// gets this same logger instance.
            /// </summary>
            internal static readonly PerformanceLogger _instance = new PerformanceLogger();
        }

        public class PerformanceLogger
        {
            /// <summary>
            /// Chooses how Stop and StopTask report elapsed time. Seconds prints
            /// Elapsed.TotalSeconds as a fraction, and Milliseconds prints the whole
            /// ElapsedMilliseconds. Seconds has the value 0, so it is the default.
            /// </summary>
            public enum TimeType
            {
                Seconds = 0,
                Milliseconds = 1
            }
            Stopwatch mainStopWatch;
            Stopwatch taskStopWatch;
         


            private string _jobName = string.Empty;
            private string _taskName = string.Empty;
            private string _headerName = "[PERFORMANCE]";

            private int _totalCount  ;
            private int _totalAdd ;
            private int _totalDelete ;
            private int _totalUpdate ;
            private int _totalError ;

            public int TotalCount { get { return _totalCount; } set { _totalCount = value; } }
            public int TotalAdd { get { return _totalAdd; } set { _totalAdd = value; } }
            public int TotalUpdate { get { return _totalUpdate; } set { _totalUpdate = value; } }
            public int TotalDelete { get { return _totalDelete; } set { _totalDelete = value; } }
            public int TotalError { get { return _totalError; } set { _totalError = value; } }
        

            private int _taskCount ;
            private int _taskAdd ;
            private int _taskDelete ;
            private int _taskUpdate ;
            private int _taskError ;

            public int TaskCount { get { return _taskCount; } set { _taskCount = value; } }
            public int TaskAdd { get { return _taskAdd; } set { _taskAdd = value; } }
            public int TaskUpdate { get { return _taskUpdate; } set { _taskUpdate = value; } }
            public int TaskDelete { get { return _taskDelete; } set { _taskDelete = value; } }
            public int TaskError { get { return _taskError; } set { _taskError = value; } }

            public string JobName { get { return _jobName; } set { _jobName = value; } }
            public string TaskName { get { return _taskName; } set { _taskName = value; } }
            public string HeaderName { get { return _headerName; } set { _headerName = value; } }

            private TimeType _timeFormat;
            public TimeType TimeFormat { get { return _timeFormat; } set { _timeFormat = value; } }


            /// <summary>
            /// Adds to the current task counters, while Update overwrites them. Neither one changes
            /// the error count. Their values reach the job totals only when StopTask runs.
            /// </summary>
            public void Add(int add, int update, int delete, int count)
            {
                _taskAdd += add;
                _taskUpdate += update;
                _taskDelete += delete;
                _taskCount += count;
            }
            public void Update(int add, int update, int delete, int count)
            {
                _taskAdd = add;
                _taskUpdate = update;
                _taskDelete = delete;
                _taskCount = count;
               

            }
            public void Start(string jobName)
            {
                this._jobName = jobName;
                Start();
            }
            /// <summary>
            /// Resets only the job totals and the main stopwatch, and leaves the task counters and
            /// any running task stopwatch as they are. The start message is logged only when a job
            /// name is set.
            /// </summary>
            public void Start()
            {
                if (!string.IsNullOrEmpty(_jobName))
                {
                    string message = string.Format("{0} Starting {1}", _headerName, _jobName);
                    ATRLiteManager.Logger.DebugFormat(message);
                } 
               
                 _totalAdd = _totalUpdate = _totalDelete = _totalCount = _totalError = 0  ;
               mainStopWatch = Stopwatch.StartNew();
            }
            /// <summary>
            /// Start must have run first, because otherwise mainStopWatch is null and this throws.
            /// A running task stopwatch is stopped here, but that task's counters are not added to
            /// the totals. The counts appear in the message when any of the four is nonzero, and
            /// errors are appended on their own.
            /// </summary>
            public void Stop()
            {
                mainStopWatch.Stop();
                if (taskStopWatch != null)
                {
                    taskStopWatch.Stop();
                }
              
                StringBuilder message = new StringBuilder(
                    string.Format("{0} {1} Completed in {2} {3}", _headerName, _jobName, _timeFormat==TimeType.Seconds ? mainStopWatch.Elapsed.TotalSeconds : mainStopWatch.ElapsedMilliseconds, _timeFormat));

                if (_totalAdd  != 0 || _totalUpdate != 0 || _totalDelete != 0 || _totalCount != 0)
                {
                    message.AppendFormat(" (Add:{0} Update: {1} Delete:{2} Count:{3})", _totalAdd, _totalUpdate, _totalDelete, _totalCount);
                }
                if (_totalError  != 0)
                {
                    message.AppendFormat(" ERRORS:{0}",_totalError);
                }
                ATRLiteManager.Logger.DebugFormat(message.ToString());
          
            }

            /// <summary>
            /// Clears all five task counters and restarts taskStopWatch, so a new task always
            /// begins from zero even if the previous one was never stopped.
            /// </summary>
            public void StartTask(string taskName)
            {
                this._taskName = taskName;
                if (!string.IsNullOrEmpty(taskName))
                {
                    string message = string.Format("{0} New Task: {1}", _headerName, _taskName);
                    ATRLiteManager.Logger.DebugFormat(message);
                }

                _taskAdd = _taskUpdate = _taskDelete = _taskCount = _taskError = 0;
                taskStopWatch = Stopwatch.StartNew();
            }
            /// <summary>
            /// StartTask must have run first, because taskStopWatch is null until then. After
            /// logging, the task counters are added into the totals. For example, tasks that add 3
            /// and then 5 items leave TotalAdd at 8 when Stop runs.
            /// </summary>
            public void StopTask()
            {
                taskStopWatch.Stop();
               
                StringBuilder message = new StringBuilder(
                    string.Format("{0} {1} Task Completed in {2} {3}", _headerName, _taskName, 
                          _timeFormat == TimeType.Seconds ? taskStopWatch.Elapsed.TotalSeconds : taskStopWatch.ElapsedMilliseconds, _timeFormat));

                if (_taskAdd != 0 || _taskUpdate != 0 || _taskDelete != 0 || _taskCount != 0)
                {
                    message.AppendFormat(" (Add:{0} Update: {1} Delete:{2} Count:{3})", _taskAdd, _taskUpdate, _taskDelete, _taskCount);
                }
                if (_taskError != 0)
                {
                    message.AppendFormat(" ERRORS:{0}", _taskError);
                }
                ATRLiteManager.Logger.DebugFormat(message.ToString());


                _totalAdd += _taskAdd;
                _totalUpdate += _taskUpdate;
                _totalDelete += _taskDelete;
                _totalCount += _taskCount;
                _totalError += _taskError;


            }




        }


    }
}

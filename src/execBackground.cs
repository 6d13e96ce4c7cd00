/*
 * Runs caller-supplied work on a BackgroundWorker and reports its result. Callers subscribe
 * Execute for the work and FinishEvent for the outcome, then call execDo with or without an
 * argument. The Execute return value, or an error map if it throws, becomes the worker result
 * passed to FinishEvent. clearSleepThread swaps in a fresh worker while keeping the same
 * subscribers.
 */
using System;
using System.ComponentModel;

namespace pub
{
    public class execBackground
    {
        BackgroundWorker background = null;

        public execBackground()
        {
            createBackground();
        }
        /// <summary>
        /// 创建线程 
        /// </summary>
        void createBackground()
        {
            background = new BackgroundWorker();
            background.DoWork += new DoWorkEventHandler(background_DoWork);
            background.RunWorkerCompleted += new RunWorkerCompletedEventHandler(background_RunWorkerCompleted);
        }

        public event execBackgroundWorkerDelegate Execute;

        public event execBackgroundCompelement FinishEvent;

        /// <summary>
        /// RunWorkerAsync throws InvalidOperationException while the worker is still running, so
        /// check bBusy first.
        /// </summary>
        public void execDo()
        {
            background.RunWorkerAsync();
        }
        /// <summary>
        /// 线程忙时 返回true
        /// </summary>
        public bool bBusy {
            get
            {
                return background.IsBusy;
            }
        }

        public void execDo(object obj)
        {
            background.RunWorkerAsync(obj);
        }

        /// <summary>
        /// Replaces the worker; a still-running old worker keeps its handlers and still reports to
        /// this object's FinishEvent.
        /// </summary>
        public void clearSleepThread()
        {
            createBackground();
        }

        //线程执行
        void background_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // With no subscriber the result stays null, and FinishEvent receives null.
                if (Execute != null)
                {
                    e.Result = Execute(e.Argument);
                }
            }
            catch (Exception ex) {
                // Exceptions become an error map, so FinishEvent always gets a value and the
                // worker's Error property stays null.
                e.Result = setLog.writeMapError(ex.Message, ex.ToString());
             }
        }

        //线程执行结果
        void background_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // RunWorkerCompleted runs on the synchronization context captured when the work
            // started, such as a UI thread; without one it runs on a pool thread.
            if (FinishEvent != null) FinishEvent(e.Result );
        }

    }
}

/*
 * Static helpers that run callbacks on the application's WPF dispatcher. Invoke blocks until the
 * callback has run, InvokeAsync queues it without waiting, and BeginInvoke can also delay it with
 * a one-shot timer.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace LorraRex.Util
{
    internal class DispatcherUtil
    {
        public static void Invoke(Action callback)
        {
            Application.Current.Dispatcher.Invoke(callback);
        }
        public static void InvokeAsync(Action callback)
        {
            Application.Current.Dispatcher.InvokeAsync(callback);
        }
        /// <summary>
        /// A positive time is a delay in milliseconds. The timer stops itself on its first tick, so
        /// the callback runs once. DispatcherTimer binds to the calling thread's dispatcher, so
        /// this path needs a thread whose dispatcher is running.
        /// </summary>
        public static void BeginInvoke(Action callback, int time = 0)
        {
            if (time > 0)
            {
                var timer = new DispatcherTimer();
                timer.Interval = TimeSpan.FromMilliseconds(time);
                timer.Tick += (s, e) =>
                {
                    timer.Stop();
                    callback();
                };
                timer.Start();
            }
            else
            {
                // With no delay, the callback is queued at Input priority, which runs after
                // pending Normal, DataBind and Render work.
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Input, callback);
            }
        }
        public static void BeginInvoke(Action callback, DispatcherPriority priority)
        {
            Application.Current.Dispatcher.BeginInvoke(priority, callback);
        }
    }
}

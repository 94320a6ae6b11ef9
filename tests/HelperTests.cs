/*
 * Tests the DataHelper and OrderedThreadPool helpers. The profile test saves one key twice to the
 * exe config of DataHelper's assembly, so the second save takes the changed-value path, then reads
 * the key back through the cache and from disk. The pool test queues twenty short items and
 * records their order, the peak number running at once and the threads they ran on.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading;
using WELRALIX_Tools;
using Xunit;

namespace BRIRIRO.Tests
{
    public class HelperTests
    {
        private string Language { get { return "zh-CN"; } }

        [Fact]
        public void ProfileIsSavedUnderMemberNamesAndReadBack()
        {
            string key = "test" + DataHelper.GetMemberName(() => Language);
            Assert.Equal("testLanguage", key);

            DataHelper.SaveAppSettings(key, "en-US");
            DataHelper.SaveAppSettings(key, Language);

            Assert.Equal("zh-CN", DataHelper.LoadAppSettings(key, "en-US"));
            // This opens the file afresh, so it shows that SaveAppSettings wrote to disk and did
            // not only change the cached Configuration.
            Assert.Equal("zh-CN", ConfigurationManager.OpenExeConfiguration(typeof(DataHelper).Assembly.Location)
                .AppSettings.Settings[key].Value);
            // A new Guid gives a key that cannot already be stored, so the default value comes
            // back.
            Assert.Equal("3", DataHelper.LoadAppSettings("missing" + Guid.NewGuid(), "3"));
        }

        [Fact]
        public void ColourHexIsReadInAnyCase()
        {
            Assert.Equal(28, DataHelper.ConvertHexString2D2("1C"));
            Assert.Equal(255, DataHelper.ConvertHexString2D2("ff"));
        }

        [Fact]
        public void QueuedSendsRunOneAtATimeInOrderOffTheCallersThread()
        {
            OrderedThreadPool pool = new OrderedThreadPool();
            List<int> order = new List<int>();
            int running = 0, mostRunning = 0;
            bool onCallerThread = false;
            int caller = Thread.CurrentThread.ManagedThreadId;
            using (CountdownEvent done = new CountdownEvent(20))
            {
                for (int i = 0; i < 20; i++)
                {
                    pool.QueueUserWorkItem(o =>
                    {
                        // This tracks how many items run at once; with the 2 ms sleep, any overlap
                        // would push the peak above 1.
                        mostRunning = Math.Max(mostRunning, Interlocked.Increment(ref running));
                        onCallerThread |= Thread.CurrentThread.ManagedThreadId == caller;
                        Thread.Sleep(2);
                        lock (order)
                            order.Add((int)o);
                        Interlocked.Decrement(ref running);
                        done.Signal();
                    }, i);
                }
                // The wait puts a time limit on the test, and the shared locals written by the
                // items are read only after all twenty have signalled.
                Assert.True(done.Wait(TimeSpan.FromSeconds(10)));
            }
            Assert.Equal(Enumerable.Range(0, 20), order);
            Assert.Equal(1, mostRunning);
            Assert.False(onCallerThread);
        }
    }
}

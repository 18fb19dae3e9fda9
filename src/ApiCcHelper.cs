/*
 * Watches PC/SC smart card readers and cards and passes reader and card events to caller
 * callbacks. startMonitor opens a system-scope context, starts a card monitor over the readers
 * present, and starts a timer that polls the reader list every two seconds. When that list
 * changes, the timer stops the monitor, reports added and removed readers, and builds a new
 * monitor over the new list. All state is static, so the whole process shares one session, and
 * endMonitor tears down the timer, the monitor and the context.
 */
using System;
using iTextSharp.text.pdf;
using System.IO;
using System.Linq;
using PCSC;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;

namespace iTextSharpUtils
{
    public class ApiCcHelper
    {
        public class ApiCcHelperPcsc
        {

            /// <summary>
            /// These static fields hold the one shared session; the timer handler reads context and
            /// currentReaders, which StartMonitoring sets.
            /// </summary>
            private static IContextFactory contextFactory;
            private static PCSC.Monitoring.ISCardMonitor monitor;
            private static ISCardContext context;
            private static System.Timers.Timer timer;
            private static string[] currentReaders;
            
            public static void startMonitor(Action<string> onReaderInserted, 
                Action<string> onReaderRemoved, Action<string> onCardInserted, 
                Action<string> onCardRemoved, Action<string> onInitialized, Action<string, string> onStatusChanged) {

                if (contextFactory == null && monitor == null)
                    contextFactory = ContextFactory.Instance;

                if (contextFactory != null && monitor == null) {
                    context = contextFactory.Establish(SCardScope.System);
                    var readerNames = context.GetReaders();


                    // With no readers there is no monitor yet; the timer still runs and creates
                    // one once a reader appears.
                    if (readerNames.Length > 0)
                        StartMonitoring(readerNames, onCardInserted, onCardRemoved, onInitialized, onStatusChanged);
                    StartReaderCheckTimer(onReaderInserted, onReaderRemoved, onCardInserted, onCardRemoved, onInitialized, onStatusChanged);
                }
            }

       

        /// <summary>
        /// The timer is stopped before the context is disposed, since the timer handler calls
        /// GetReaders on that context.
        /// </summary>
        public static void endMonitor() {
                if (timer != null)
                    timer.Stop();

                if (monitor != null) {
                    StopMonitoring();
                    monitor = null;
                } else {
                    Console.WriteLine("Nothing to do");
                }

                if (context != null) {
                    context.Dispose();
                    context = null;
                }
            }

            private static void StartMonitoring(string[] readerNames, Action<string> onCardInserted, 
                Action<string> onCardRemoved, Action<string> onInitialized, Action<string, string> onStatusChanged) {
                // Records the monitored reader list, which the timer compares against on each
                // tick.
                currentReaders = readerNames;
                monitor = MonitorFactory.Instance.Create(SCardScope.System);

                // Each callback is attached only if it was given; the handlers pass on just the
                // reader name, and the status change also passes the new state as text.
                if (onCardInserted != null) {
                    monitor.CardInserted += (sender, args) =>
                    {
                        onCardInserted(args.ReaderName);
                    };
                }

                if (onCardRemoved != null) {
                    monitor.CardRemoved += (sender, args) =>
                    {
                        onCardRemoved(args.ReaderName);
                    };
                }

                if (onInitialized != null) {
                    monitor.Initialized += (sender, args) =>
                    {
                        onInitialized(args.ReaderName);
                    };
                }

                if (onStatusChanged != null) {
                    monitor.StatusChanged += (sender, args) =>
                    {
                        onStatusChanged(args.ReaderName, args.NewState.ToString());
                    };
                }
                
                monitor.Start(readerNames);
            }

            private static void StopMonitoring() {
                if (monitor != null) {
                    monitor.Cancel();
                    monitor.Dispose();
                }
            }

            private static void StartReaderCheckTimer(Action<string> onReaderInserted,
                Action<string> onReaderRemoved, Action<string> onCardInserted, Action<string> onCardRemoved,
                Action<string> onInitialized, Action<string, string> onStatusChanged) {

                // The reader list is polled every 2000 ms.
                timer = new System.Timers.Timer(2000);
                timer.Elapsed += (sender, e) => {
                    var newReaders = context.GetReaders();
                    // Before any monitor has started this is null; it is treated as empty, so
                    // every reader found counts as added.
                    var knownReaders = currentReaders ?? new string[0];
                    // Except acts as a set difference: known {A, B} and new {B, C} give added {C}
                    // and removed {A}.
                    var addedReaders = newReaders.Except(knownReaders).ToArray();
                    var removedReaders = knownReaders.Except(newReaders).ToArray();

                    if (addedReaders.Length > 0 || removedReaders.Length > 0) {
                        // The monitor is rebuilt rather than changed: the old one is cancelled and
                        // disposed, then StartMonitoring replaces the field with a new one.
                        StopMonitoring();

                        if (onReaderInserted != null) {
                            foreach (var addedReader in addedReaders)
                                onReaderInserted(addedReader);
                        }
                        if (onReaderRemoved != null) {
                            foreach (var removedReader in removedReaders)
                                onReaderRemoved(removedReader);
                        }

                        StartMonitoring(newReaders, onCardInserted, onCardRemoved, onInitialized, onStatusChanged);
                    }
                };
                timer.Start();
            }
        }
    }
}

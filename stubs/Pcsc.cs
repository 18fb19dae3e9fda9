// Stand-in for pcsc-sharp: the members the library calls, doing the PC/SC work through libpcsclite.so.1.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace PCSC
{
    public enum SCardScope { System = 2 }

    [Flags]
    public enum SCRState
    {
        Unaware = 0, Ignore = 1, Changed = 2, Unknown = 4, Unavailable = 8, Empty = 0x10, Present = 0x20,
        AtrMatch = 0x40, Exclusive = 0x80, InUse = 0x100, Mute = 0x200, Unpowered = 0x400
    }

    public interface IContextFactory { ISCardContext Establish(SCardScope scope); }

    public interface ISCardContext : IDisposable { string[] GetReaders(); }

    public class ContextFactory : IContextFactory
    {
        public static readonly IContextFactory Instance = new ContextFactory();

        public ISCardContext Establish(SCardScope scope) => new SCardContext(scope);
    }

    public class MonitorFactory
    {
        public static readonly MonitorFactory Instance = new MonitorFactory();

        public Monitoring.ISCardMonitor Create(SCardScope scope) => new Monitoring.SCardMonitor(new SCardContext(scope));
    }

    // LONG, DWORD and SCARDCONTEXT are C longs in pcsc-lite: they pass as IntPtr.
    internal class SCardContext : ISCardContext
    {
        internal const long Timeout = 0x8010000A, NoReadersAvailable = 0x8010002E;
        const string Library = "libpcsclite.so.1";
        internal readonly IntPtr Handle;

        public SCardContext(SCardScope scope) => Check((long)SCardEstablishContext((IntPtr)scope, IntPtr.Zero, IntPtr.Zero, out Handle));

        public string[] GetReaders()
        {
            IntPtr length = IntPtr.Zero;
            long rc = (long)SCardListReaders(Handle, IntPtr.Zero, null, ref length);
            byte[] names = new byte[(long)length];
            if (rc == 0)
                rc = (long)SCardListReaders(Handle, IntPtr.Zero, names, ref length);
            if (rc == NoReadersAvailable)
                return new string[0];
            Check(rc);
            return Encoding.UTF8.GetString(names).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public void Dispose() => SCardReleaseContext(Handle);

        /// <summary>
        /// In this stub a failing call throws InvalidOperationException carrying the PC/SC code,
        /// where pcsc-sharp throws its own PCSCException.
        /// </summary>
        private static void Check(long rc)
        {
            if (rc != 0)
                throw new InvalidOperationException($"PC/SC error 0x{rc:X8}");
        }

        internal struct ReaderState
        {
            public string Reader;
            public IntPtr UserData, CurrentState, EventState, AtrLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)] public byte[] Atr;
        }

        [DllImport(Library)] static extern IntPtr SCardEstablishContext(IntPtr scope, IntPtr reserved1, IntPtr reserved2, out IntPtr context);
        [DllImport(Library)] static extern IntPtr SCardReleaseContext(IntPtr context);
        [DllImport(Library)] static extern IntPtr SCardListReaders(IntPtr context, IntPtr groups, byte[] readers, ref IntPtr length);
        [DllImport(Library)] internal static extern IntPtr SCardGetStatusChange(IntPtr context, IntPtr timeout, [In, Out] ReaderState[] states, IntPtr count);
        [DllImport(Library)] internal static extern IntPtr SCardCancel(IntPtr context);
    }
}

namespace PCSC.Monitoring
{
    public class MonitorEventArgs : EventArgs
    {
        public string ReaderName;
        public SCRState NewState;
    }

    public interface ISCardMonitor : IDisposable
    {
        event EventHandler<MonitorEventArgs> CardInserted, CardRemoved, Initialized, StatusChanged;
        void Start(string[] readerNames);
        void Cancel();
    }

    internal class SCardMonitor(SCardContext context) : ISCardMonitor
    {
        private volatile bool cancelled;

        public event EventHandler<MonitorEventArgs> CardInserted, CardRemoved, Initialized, StatusChanged;

        public void Start(string[] readerNames) => new Thread(() => Watch(readerNames)) { IsBackground = true }.Start();

        public void Cancel()
        {
            cancelled = true;
            SCardContext.SCardCancel(context.Handle);
        }

        public void Dispose() => Cancel();

        // Waits a second at a time, so that a cancel that comes between two waits still ends the thread.
        private void Watch(string[] readerNames)
        {
            var states = readerNames.Select(name => new SCardContext.ReaderState { Reader = name }).ToArray();
            for (bool initialized = false; !cancelled && states.Length > 0; initialized = true)
            {
                long rc = (long)SCardContext.SCardGetStatusChange(context.Handle, (IntPtr)1000, states, (IntPtr)states.Length);
                if (rc == SCardContext.Timeout)
                    continue;
                // Here any error other than a timeout ends the watch with no event, whereas
                // pcsc-sharp's monitor reports such errors through its MonitorException event.
                if (rc != 0 || cancelled)
                    break;
                for (int i = 0; i < states.Length; i++)
                {
                    var last = (SCRState)((long)states[i].CurrentState & 0xFFFF);
                    var now = (SCRState)((long)states[i].EventState & 0xFFFF);
                    states[i].CurrentState = states[i].EventState;
                    var args = new MonitorEventArgs { ReaderName = states[i].Reader, NewState = now };
                    if (!initialized)
                        Initialized?.Invoke(this, args);
                    else if (now.HasFlag(SCRState.Changed))
                    {
                        StatusChanged?.Invoke(this, args);
                        if (now.HasFlag(SCRState.Present) != last.HasFlag(SCRState.Present))
                            (now.HasFlag(SCRState.Present) ? CardInserted : CardRemoved)?.Invoke(this, args);
                    }
                }
            }
            context.Dispose();
        }
    }
}

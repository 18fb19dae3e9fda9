/*
 * Drives ApiCcHelperPcsc's static monitor through a reader list file. Each test writes lines
 * naming readers to the file that PCSC_READERS points at, with a tab and "card" marking a card in
 * that reader, then waits for the callback text it expects. Callbacks only enqueue labelled
 * strings, so every check runs on the test thread by polling the queue. xunit builds a fresh
 * instance per test, so the monitor is stopped after each one.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using static iTextSharpUtils.ApiCcHelper;

// The monitor's state is static: xunit.runner.json runs these tests one after another.
public class ApiCcHelperTests : IDisposable
{
    private readonly string readers = Path.Combine(Path.GetTempPath(), "pcsc-readers");
    private readonly ConcurrentQueue<string> events = new ConcurrentQueue<string>();

    public ApiCcHelperTests() => Environment.SetEnvironmentVariable("PCSC_READERS", readers);

    public void Dispose() => ApiCcHelperPcsc.endMonitor();

    /// <summary>
    /// Record("card in ") turns reader A into the event "card in A", which Expect then matches by
    /// prefix.
    /// </summary>
    private Action<string> Record(string what) => name => events.Enqueue(what + name);

    private void Start(string readerLines)
    {
        File.WriteAllText(readers, readerLines);
        ApiCcHelperPcsc.startMonitor(Record("reader in "), Record("reader out "), Record("card in "), Record("card out "),
            Record("initialized "), (name, state) => events.Enqueue($"status {name} {state}"));
    }

    /// <summary>
    /// Matched events stay in the queue. Because matching is by prefix, a status line may carry
    /// more flags after the expected ones.
    /// </summary>
    private void Expect(string expected) =>
        Assert.True(SpinWait.SpinUntil(() => events.Any(e => e.StartsWith(expected)), 10000), "no event " + expected);

    [Fact]
    public void ReportsCardsAndNothingAfterEndMonitor()
    {
        Start("A\n");
        Expect("initialized A");
        File.WriteAllText(readers, "A\tcard\n");
        Expect("card in A");
        Expect("status A Changed, Present");
        File.WriteAllText(readers, "A\n");
        Expect("card out A");

        ApiCcHelperPcsc.endMonitor();
        // The queue is emptied after stopping, so any event seen during the three-second wait must
        // have come after endMonitor.
        while (events.TryDequeue(out _)) { }
        File.WriteAllText(readers, "A\tcard\nB\n");
        Thread.Sleep(3000);
        Assert.Empty(events);
    }

    [Fact]
    public void ReportsReadersAddedAndRemoved()
    {
        Start("A\n");
        Expect("initialized A");
        File.WriteAllText(readers, "A\nB\n");
        Expect("reader in B");
        Expect("initialized B");
        File.WriteAllText(readers, "A\n");
        Expect("reader out B");
    }

    [Fact]
    public void ReportsAReaderAddedAfterAStartWithNone()
    {
        Start("");
        File.WriteAllText(readers, "C\n");
        Expect("reader in C");
    }

    [Fact]
    public void SkipsNullCallbacks()
    {
        File.WriteAllText(readers, "A\n");
        // Only the initialized callback is given; the card and reader changes below must pass over
        // the null ones without failing.
        ApiCcHelperPcsc.startMonitor(null, null, null, null, Record("initialized "), null);
        Expect("initialized A");
        File.WriteAllText(readers, "A\tcard\nB\n");
        Expect("initialized B");
    }
}

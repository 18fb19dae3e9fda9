using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using static iTextSharpUtils.ApiCcHelper;

// The monitor's state is static: these tests run one after another (xunit.runner.json turns parallelization off).
public class ApiCcHelperTests : IDisposable
{
    private readonly string readers = Path.GetTempFileName();
    private readonly ConcurrentQueue<string> events = new ConcurrentQueue<string>();

    public ApiCcHelperTests() => Environment.SetEnvironmentVariable("PCSC_READERS", readers);

    public void Dispose()
    {
        ApiCcHelperPcsc.endMonitor();
        File.Delete(readers);
    }

    private void Start(string readerLines)
    {
        File.WriteAllText(readers, readerLines);
        ApiCcHelperPcsc.startMonitor(name => events.Enqueue("reader in " + name), name => events.Enqueue("reader out " + name),
            name => events.Enqueue("card in " + name), name => events.Enqueue("card out " + name),
            name => events.Enqueue("initialized " + name), (name, state) => events.Enqueue($"status {name} {state}"));
    }

    private void Expect(Func<string, bool> match, string what) =>
        Assert.True(SpinWait.SpinUntil(() => events.Any(match), 10000), "no event: " + what);

    private void Expect(string expected) => Expect(e => e == expected, expected);

    [Fact]
    public void ReportsCardsAndNothingAfterEndMonitor()
    {
        Start("A\n");
        Expect("initialized A");
        File.WriteAllText(readers, "A\tcard\n");
        Expect("card in A");
        Expect(e => e.StartsWith("status A") && e.Contains("Present"), "status A Present");
        File.WriteAllText(readers, "A\n");
        Expect("card out A");

        ApiCcHelperPcsc.endMonitor();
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
        ApiCcHelperPcsc.startMonitor(null, null, null, null, name => events.Enqueue("initialized " + name), null);
        Expect("initialized A");
        File.WriteAllText(readers, "A\tcard\nB\n");
        Expect("initialized B");
    }
}

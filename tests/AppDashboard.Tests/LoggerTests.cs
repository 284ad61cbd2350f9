/*
 * Two tasks each log 200 entries at their own level and source, then today's file is read back and
 * every entry is expected whole, on its own line.
 */
using AppDashboard.Services;

namespace AppDashboard.Tests;

public class LoggerTests
{
    [Fact]
    public async Task Lines_from_two_threads_land_whole_in_todays_file()
    {
        var a = Task.Run(() => { for (int i = 0; i < 200; i++) Logger.Info("alpha " + i, "ThreadA"); });
        var b = Task.Run(() => { for (int i = 0; i < 200; i++) Logger.Warn("beta " + i, "ThreadB"); });
        await Task.WhenAll(a, b);

        var file = Path.Combine(Logger.Directory, $"concierge-{DateTime.Now:yyyy-MM-dd}.log");
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var lines = new StreamReader(stream).ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);

        var alpha = lines.Where(l => l.Contains("alpha ")).ToList();
        var beta = lines.Where(l => l.Contains("beta ")).ToList();
        Assert.Equal(200, alpha.Count);
        Assert.Equal(200, beta.Count);
        // The optional \r allows CRLF endings, since the split is on \n only, and the $ anchor
        // means no text from the other thread follows on the same line.
        Assert.All(alpha, l => Assert.Matches(@"INFO.*ThreadA.*alpha \d+\r?$", l));
        Assert.All(beta, l => Assert.Matches(@"WARN.*ThreadB.*beta \d+\r?$", l));
    }
}

using System.Text.Json;

namespace ZeroTweaks.Tests;

/// <summary>
/// The two Party Finder scanners run as a player would: a board of two pages is walked by "Search all PF results"
/// (the shared full-scan coordinator) and the scanners' matches are read afterwards.
/// </summary>
public class PartyFinderJobTests
{
    [Fact]
    public void Gil_scanner_lists_the_offers_of_both_pages_highest_first_and_pf_min_hides_the_smaller()
    {
        using var host = new HostRun();
        var board = WriteBoard(host, Listings(55, new()
        {
            [3] = "1.5m gil per clear",
            [20] = "500k for help",
            [52] = "Paying 2m gil, need a healer",
        }));
        host.Run("/zt pf on", $"pf file {board}", "/zt pf", "frame", "click Search all PF results", "frame");
        WaitForScan(host);

        var scanner = host.Session.Plugin.PartyFinderGilScanner!;
        Assert.Equal([1053UL, 1004UL, 1021UL], scanner.GetMatches().Select(match => match.ListingId));
        Assert.Equal([2_000_000L, 1_500_000L, 500_000L], scanner.GetMatches().Select(match => match.GilAmount!.Value));

        var output = host.Run("/zt pf min 1m", "frame");
        Assert.Equal([1053UL, 1004UL], scanner.GetMatches().Select(match => match.ListingId));
        Assert.Contains("MATCHES (2)", output);
        Assert.Contains("Open Listing goes straight to the native Party Finder detail window.", output);

        output = host.Run("click Open Listing", "frame");
        Assert.Contains("[game] Party Finder listing 1053 opened: Leader 52", output);
    }

    [Fact]
    public void Search_lists_listings_with_a_slot_for_the_manual_jobs_and_a_cancelled_scan_keeps_them()
    {
        using var host = new HostRun();
        host.Run("/zt search on");
        var options = host.Session.Plugin.Configuration.PartyFinderSearch;
        options.JobSource = Modules.PartyFinderSearchJobSource.Manual;
        options.ManualJobIds = [24];
        // Every third listing has its one open slot for a tank only; the others take any job.
        var listings = Listings(55, []);
        foreach (var listing in listings.Where(listing => (ulong)listing["id"] % 3 == 0))
            listing["slots"] = new[] { "PLD WAR DRK GNB" };
        var board = WriteBoard(host, listings);
        host.Run($"pf file {board}", "/zt search", "frame", "click Search all PF results", "frame");
        WaitForScan(host);

        var scanner = host.Session.Plugin.PartyFinderSearchScanner!;
        var expected = listings.Select(listing => (ulong)listing["id"]).Where(id => id % 3 != 0).Order().ToArray();
        Assert.Equal(expected, scanner.GetMatches().Select(match => match.ListingId).Order());
        Assert.Equal(listings.Select(listing => (ulong)listing["id"]).Where(id => id % 3 == 0).Order(),
            scanner.GetRecentRejections().Select(rejection => rejection.ListingId).Order());
        Assert.All(scanner.GetRecentRejections(), rejection =>
            Assert.Equal("The configured jobs cannot be assigned to separate compatible open slots.", rejection.Reason));

        // A new board without the first listing: the cancelled scan keeps it, a complete one drops it.
        WriteBoard(host, listings.Skip(1).ToList());
        host.Run($"pf file {board}", "click Search all PF results", "frame", "frame", "click Cancel search", "frame");
        Assert.False(scanner.GetFullScanStatus().IsRunning);
        Assert.Contains(1001UL, scanner.GetMatches().Select(match => match.ListingId));

        host.Run("click Search all PF results", "frame");
        WaitForScan(host);
        Assert.DoesNotContain(1001UL, scanner.GetMatches().Select(match => match.ListingId));
        Assert.Equal(expected.Length - 1, scanner.GetMatches().Count);
    }

    [Fact]
    public void A_scan_whose_window_the_player_closes_while_the_next_page_loads_stops_at_the_page_deadline()
    {
        using var host = new HostRun();
        var board = WriteBoard(host, Listings(55, []));
        host.Run("/zt search on", $"pf file {board}", "/zt search", "frame", "click Search all PF results", "frame");
        var status = host.Session.Plugin.PartyFinderSearchScanner!.GetFullScanStatus;
        void WaitFor(string text)
        {
            for (var waited = 0; !status().Message.Contains(text) && waited < 600; waited++)
                host.Run("wait 0.1");
        }

        // The board shrinks to one page before Next is clicked, so page 2 never arrives; then the window is closed.
        WaitFor("Checking for another page");
        WriteBoard(host, Listings(10, []));
        host.Run($"pf file {board}");
        WaitFor("Loading page 2");
        host.Run("pf close");
        WaitFor("closed during the search");
        Assert.False(status().IsRunning);
        Assert.Equal("The native Party Finder window was closed during the search. Existing results were kept.", status().Message);
    }

    /// <summary>Listings 1001 on, seven of eight slots taken, with the given descriptions by index.</summary>
    private static List<Dictionary<string, object>> Listings(int count, Dictionary<int, string> descriptions) =>
        Enumerable.Range(0, count).Select(index => new Dictionary<string, object>
        {
            ["id"] = 1001UL + (ulong)index,
            ["leader"] = $"Leader {index}",
            ["duty"] = "Sastasha",
            ["description"] = descriptions.GetValueOrDefault(index, $"Farm run {index}"),
            ["filled"] = 7,
            ["capacity"] = 8,
        }).ToList();

    private static string WriteBoard(HostRun host, List<Dictionary<string, object>> listings)
    {
        var path = Path.Combine(host.ConfigDirectory, "board.json");
        File.WriteAllText(path, JsonSerializer.Serialize(listings));
        return path;
    }

    /// <summary>Lets framework ticks run until the running full scan has ended (it waits between pages).</summary>
    private static void WaitForScan(HostRun host)
    {
        var coordinatorStatus = () => host.Session.Plugin.PartyFinderGilScanner?.GetFullScanStatus()
                                      ?? host.Session.Plugin.PartyFinderSearchScanner!.GetFullScanStatus();
        for (var waited = 0; coordinatorStatus().IsRunning && waited < 60; waited++)
            host.Run("wait 0.5");
        Assert.False(coordinatorStatus().IsRunning);
        Assert.StartsWith("Complete search finished: 2 page(s)", coordinatorStatus().Message);
    }
}

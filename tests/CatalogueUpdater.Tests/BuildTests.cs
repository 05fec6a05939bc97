/*
 * Checks the Retry helper's attempt count, waits and collected failures, and the switch matching
 * of the catalogue update job.
 */
namespace CatalogueUpdater.Tests;

using System;
using System.Diagnostics;
using System.Linq;
using CatalogueUpdater.Business;
using Lds.Common;
using Xunit;

public class BuildTests {
    [Fact]
    public void Retry_tries_again_after_the_interval_until_the_action_succeeds() {
        var tries = 0;
        var watch = Stopwatch.StartNew();
        Retry.Try(() => { if (++tries < 3) throw new InvalidOperationException(); }, TimeSpan.FromMilliseconds(100), 3);

        Assert.Equal(3, tries);
        // Three attempts at 100 ms mean two waits after the two failures, so at least 200 ms pass;
        // the upper bound only leaves room for a slow machine.
        Assert.InRange(watch.ElapsedMilliseconds, 200, 5000);
    }

    [Fact]
    public void Retry_throws_every_failure_in_order_with_no_wait_after_the_last() {
        var tries = 0;
        var watch = Stopwatch.StartNew();
        var ex = Assert.Throws<AggregateException>(() =>
            Retry.Try(() => throw new InvalidOperationException("try " + ++tries), TimeSpan.FromMilliseconds(300), 2));

        Assert.Equal(new[] { "try 1", "try 2" }, ex.InnerExceptions.Select(e => e.Message));
        // Two attempts at 300 ms allow one wait of 300 ms; a second wait after the last failure
        // would push the time past the 550 ms bound.
        Assert.InRange(watch.ElapsedMilliseconds, 300, 550);
    }

    [Theory]
    [InlineData("UpdateCarCatalogue", true)]
    [InlineData("--updatecarcatalogue", true)]
    [InlineData("-UPDATECARCATALOGUE", true)]
    [InlineData("UpdateCarCatalog", false)]
    public void The_job_takes_its_switch_in_any_case_with_leading_dashes(string arg, bool matches) {
        Assert.Equal(matches, new UpdateCarCatalogueJob().SwitchMatch(arg));
    }
}

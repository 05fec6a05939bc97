/*
 * Runs the job and the program entry point end to end: the job reads its connection strings from
 * the app configuration, which is rewritten to point at a StandIn, and Main is checked through
 * captured console output.
 */
namespace CatalogueUpdater.Tests;

using System;
using System.Configuration;
using System.IO;
using System.Text;
using CatalogueUpdater.Business;
using Xunit;

[Collection("NumCarsBetweenMerges")]
public class StartTests {
    [Fact]
    public void The_job_rebuilds_the_combinations_from_the_erp_tables() {
        using var db = new StandIn();
        db.Car(1);
        db.Rim(101, 1);
        db.Rim(102, 1, ("PCDAfs1", 110));
        db.Car(2);
        db.Rim(201, 2, ("Fælgstr", 19));
        db.Car(3);
        db.Rim(301, 3);
        // Car 1 has a stale 999 and a 101 with the wrong flag, car 2 has a 555 and only a refused
        // size-19 rim, and car 77 is not in the catalogue.
        db.Execute("INSERT INTO CarItemCombinations VALUES (1, 999, 0), (1, 101, 1), (2, 555, 0), (77, 101, 0)");
        pointConfigurationAt(db);

        var output = new StringBuilder();
        var job = new UpdateCarCatalogueJob();
        job.SetOutput(s => output.Append(s));
        // With two cars per merge over three cars, merges come after car 2 and car 3, hence the
        // two Processed lines.
        CataCache.NumCarsBetweenMerges = 2;
        try {
            job.Execute();
        } finally {
            CataCache.NumCarsBetweenMerges = 256;
        }

        // Car 1's rows are rebuilt with 102 as float fixing, car 2 loses all its rows, and car
        // 77's row stays untouched.
        Assert.Equal(new[] { "1:101:0", "1:102:1", "3:301:0", "77:101:0" }, db.Pairs());
        Assert.Contains("Lds_Catalogue_CleanCatalogueItemCombinations:", db.Calls());
        var text = output.ToString();
        Assert.Contains("* UpdateCarCatalogue *", text);
        Assert.Contains("Processed 2 of 3 Merging...", text);
        Assert.Contains("Processed 3 of 3 Merging...", text);
        Assert.Contains("[STEP:OE RIMS] Completed in", text);
        Assert.Contains("Done.", text);
        Assert.DoesNotContain("Error", text);
    }

    [Fact]
    public void The_start_lists_the_jobs_and_refuses_an_unknown_switch() {
        var original = Console.Out;
        var output = new StringWriter();
        // Both Main calls write into the same buffer, so the second check searches the text of
        // both runs; the finally restores the console for other tests.
        Console.SetOut(output);
        try {
            Assert.Equal(0, Igor.Program.Main(new string[0]));
            Assert.Contains("UpdateCarCatalogue  Maintains Webcache.Inventory.CarItemCombinations", output.ToString());

            Assert.NotEqual(0, Igor.Program.Main(new[] { "--NoSuchJob" }));
            Assert.Contains("Unknown switch: --NoSuchJob", output.ToString());
        } finally {
            Console.SetOut(original);
        }
    }

    private static void pointConfigurationAt(StandIn db) {
        var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
        var strings = config.ConnectionStrings.ConnectionStrings;
        strings.Remove("Navision");
        strings.Remove("Webcache");
        strings.Add(new ConnectionStringSettings("Navision", db.Navision));
        strings.Add(new ConnectionStringSettings("Webcache", db.Webcache));
        config.Save(ConfigurationSaveMode.Modified);
        // Refreshing the section makes the next ConfigurationManager read see the saved strings
        // instead of the cached ones.
        ConfigurationManager.RefreshSection("connectionStrings");
    }
}

/*
 * Checks CataCache's id lookups by model series and type, and its processing of chosen cars or of
 * a single debug car.
 */
namespace CatalogueUpdater.Tests;

using System.Collections.Generic;
using System.Linq;
using CatalogueUpdater.Business;
using Xunit;

/// <summary>
/// Shares a collection with StartTests because both set the static NumCarsBetweenMerges, and xUnit
/// runs the tests of one collection one at a time.
/// </summary>
[Collection("NumCarsBetweenMerges")]
public class SpecificCarsTests {
    [Fact]
    public void Ids_of_a_model_series_and_type_come_from_the_aluminium_catalogue_only() {
        using var db = new StandIn();
        db.Car(1);
        db.Car(2);
        db.Car(3, ("KatalogType2", "STÅLFÆLGE"));
        db.Car(4, ("Modelserie", "POLO"));
        var cata = new CataCache(db.Navision, db.Webcache);

        // Car 3's spec row is in the steel catalogue and car 4's spec row names POLO, while their
        // type rows keep GOLF and ALUFÆLGE, so only cars 1 and 2 are found.
        Assert.Equal(new[] { 1, 2 }, cata.GetIdsFromModelSerie("VW", "GOLF").OrderBy(id => id));
        Assert.Equal(new[] { 2 }, cata.GetIdsFromModelType("VW", "GOLF", "T2"));
        Assert.Empty(cata.GetIdsFromModelSerie("VW", "UP"));
    }

    [Fact]
    public void ProcessSpecificCars_changes_only_the_chosen_cars_and_calls_the_procedures() {
        using var db = new StandIn();
        foreach (var id in new[] { 1, 2, 3 }) {
            db.Car(id);
            db.Rim(id * 100 + 1, id);
        }

        db.Execute("INSERT INTO CarItemCombinations VALUES (1, 999, 0), (3, 777, 0)");
        var log = new List<string>();

        new CataCache(db.Navision, db.Webcache).ProcessSpecificCars(log.Add, new List<int> { 1, 2 });

        // Car 1's stale 999 gives way to 101 and car 2 gains 201, while car 3, which was not
        // chosen, keeps 777 and does not get 301.
        Assert.Equal(new[] { "1:101:0", "2:201:0", "3:777:0" }, db.Pairs());
        Assert.Equal(new[] {
            "CarInfo Transfer Single:1", "CarInfo Transfer Single:2", "CarTyreSizes Build:",
            "Lds_Catalogue_CleanCatalogueItemCombinations:",
        }, db.Calls());
        Assert.Contains("Processed 2 of 2 Merging...", log);
    }

    [Fact]
    public void A_debug_car_is_processed_alone_with_only_the_last_merge() {
        using var db = new StandIn();
        db.Car(1);
        db.Rim(101, 1);
        db.Car(2);
        db.Rim(201, 2);
        var log = new List<string>();

        CataCache.NumCarsBetweenMerges = 1;
        try {
            new CataCache(db.Navision, db.Webcache, 2).ProcessCars(log.Add);
        } finally {
            CataCache.NumCarsBetweenMerges = 256;
        }

        // Even with a merge after every car, the debug car 2 is the only one processed and only
        // one merge is logged.
        Assert.Equal(new[] { "2:201:0" }, db.Pairs());
        Assert.Equal(new[] { "Processed 1 of 1 Merging..." }, log);
    }
}

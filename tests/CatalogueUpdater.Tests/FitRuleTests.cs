/*
 * Builds a few cars and rims in a fresh StandIn, runs the full processing over them and expects
 * exactly the listed pairs, with each case changing only the columns that test one rule.
 */
namespace CatalogueUpdater.Tests;

using System.Collections.Generic;
using CatalogueUpdater.Business;
using Xunit;

/// <summary>Each case is a car and rims that a rule lets in or keeps out, run through ProcessCars.</summary>
public class FitRuleTests {
    /// <summary>
    /// A log line with Error fails the test, so a missing pair means a rule refused it, not that a
    /// step failed.
    /// </summary>
    private static List<string> run(StandIn db) {
        var log = new List<string>();
        new CataCache(db.Navision, db.Webcache).ProcessCars(log.Add);
        Assert.DoesNotContain(log, line => line.Contains("Error"));
        return db.Pairs();
    }

    [Fact]
    public void Bolt_pattern_within_tolerance_is_float_fixing_except_for_BmIntern() {
        using var db = new StandIn();
        db.Car(1);
        db.Rim(101, 1);
        db.Rim(102, 1, ("PCDAfs1", 114.3));
        db.Rim(103, 1, ("PCDAfs1", 114.4));
        db.Rim(104, 1, ("PCDAfs1", 110), ("BM_Intern", 1));
        db.Rim(105, 1, ("PCDAfs1", 100), ("PCDAfs2", 112));

        // Against the car's 112, rim 101 matches exactly and 105 through PCDAfs2, both without
        // float fixing; 114.3 is float fixing, while 114.4 and 110 with BM_Intern set are refused.
        Assert.Equal(new[] { "1:101:0", "1:102:1", "1:105:0" }, run(db));
    }

    [Fact]
    public void Centre_bore_band_is_refused_below_75() {
        using var db = new StandIn();
        db.Car(1);
        db.Rim(101, 1, ("Centerhul", 57.6));
        db.Rim(102, 1, ("Centerhul", 58.1));
        db.Rim(103, 1, ("Centerhul", 57.3));
        db.Rim(104, 1, ("CenterhulMin", 57.5));
        db.Car(2, ("CenterHul", 75));
        db.Rim(201, 2, ("Centerhul", 75.5));

        // With a car bore of 57.1, rims 0.2 or 1.0 above pass, while 0.5 above and a CenterhulMin
        // of 57.5 are refused; a car bore of 75 takes a rim 0.5 above.
        Assert.Equal(new[] { "1:102:0", "1:103:0", "2:201:0" }, run(db));
    }

    [Fact]
    public void Offset_must_fit_both_windows_and_either_clearance_set() {
        using var db = new StandIn();
        db.Car(1);
        db.Rim(101, 1, ("ET", 51));
        db.Rim(102, 1, ("ET", 35));
        db.Car(2, ("ETMin2", 38), ("ETMax2", 45));
        db.Rim(201, 2, ("ET", 40));
        db.Rim(202, 2, ("ET", 46));
        db.Car(3, ("PladsUd1", 48), ("PladsUd2", 48));
        db.Rim(301, 3, ("ET", 40));
        db.Rim(302, 3, ("ET", 41));
        db.Car(4, ("PladsUd1", 48), ("PladsUd2", 50));
        db.Rim(401, 4, ("ET", 40));

        // The window 35 to 50 takes 35 and refuses 51, and the window 38 to 45 refuses 46; an
        // outer clearance of 48 in both sets refuses ET 40 but takes 41, and 50 in the second set
        // lets 40 in.
        Assert.Equal(new[] { "1:102:0", "2:201:0", "3:302:0", "4:401:0" }, run(db));
    }

    [Fact]
    public void Axle_load_load_category_and_rim_size_keep_rims_out() {
        using var db = new StandIn();
        db.Car(1);
        db.Rim(101, 1, ("BelastningMax", 400));
        db.Rim(102, 1, ("BelastningMax", 500));
        db.Rim(103, 1, ("Fælgstr", 19));
        db.Rim(104, 1, ("Fælgbredde", 9));
        db.Rim(105, 1, ("VareType", "SPARE"), ("Fælgstr", 19));
        db.Rim(106, 1, ("BelastningsKategori", 3));
        db.Car(2, ("AkseltrykFor", 0));
        db.Rim(201, 2, ("BelastningMax", 100));

        // An axle load of 1000 refuses 400 and takes 500; size 19, width 9 and category 3 are
        // refused, as is a SPARE rim of size 19; a front axle load of 0 takes 100.
        Assert.Equal(new[] { "1:102:0", "2:201:0" }, run(db));
    }

    [Fact]
    public void Flat_seat_rims_need_a_clamping_that_allows_flat_clamping() {
        using var db = new StandIn();
        db.Execute("INSERT INTO [EW$Bespænding] VALUES (1, 'BOLT', '14X1.50', 0), (2, 'MØTRIK', '14X1.50', 1)");
        db.Car(1, ("B_M", 1), ("B_M str_", 5));
        db.Rim(101, 1, ("BMUdformning", 1));
        db.Rim(102, 1);
        db.Rim(103, 1, ("BMUdformning", 1), ("StatistikGruppe", 3));
        db.Car(2, ("B_M", 2), ("B_M str_", 5));
        db.Rim(201, 2, ("BMUdformning", 1));
        db.Car(3, ("B_M", 1), ("B_M str_", 4));
        db.Rim(301, 3, ("BMUdformning", 1));

        // Only clamping 2 has its last column set, so clamping 1 at size 5 refuses a flat-seat rim
        // unless its statistics group is 3.
        Assert.Equal(new[] { "1:102:0", "1:103:0", "2:201:0", "3:301:0" }, run(db));
    }

    [Fact]
    public void Steel_comes_from_the_rules_unless_the_car_has_steel_joins_or_forbids_steel() {
        using var db = new StandIn();
        (string, object)[] steel = { ("VareType", "STÅLFÆLG"), ("StatistikGruppe", 2) };
        db.Car(1);
        db.Rim(101, 1, steel);
        db.Rim(102, 1, ("VareType", "STÅLFÆLG"), ("StatistikGruppe", 2), ("PCDAfs1", 113));
        db.Car(2);
        db.Rim(201, 2, steel);
        db.Rim(203, 2, ("VareType", "STÅLFÆLG"), ("StatistikGruppe", 2), ("PCDAfs1", 100));
        db.Execute("INSERT INTO [EW$Lds_SteelCar_Join] VALUES (2, '203'), (2, '')");
        db.Car(3, ("ForbydStål", 1));
        db.Rim(301, 3, steel);
        db.Rim(302, 3);

        // Without joins, a steel rim passes at 112 but not at 113; joins make 203 the only steel
        // rim of car 2, even at 100; ForbydStål leaves only the aluminium rim.
        Assert.Equal(new[] { "1:101:0", "2:203:0", "3:302:0" }, run(db));
    }

    [Fact]
    public void Forbidden_pairs_and_TvingBredSmal_cars_get_no_rows() {
        using var db = new StandIn();
        db.Car(1);
        db.Rim(101, 1);
        db.Rim(102, 1);
        db.Execute("INSERT INTO [EW$ForbudtListen] VALUES (1, 'R101')");
        db.Car(2, ("TvingBredSmal", 1));
        db.Rim(201, 2);

        // The forbidden list holds item numbers, so R101 keeps rim 101 off car 1; TvingBredSmal
        // gives car 2 no rows.
        Assert.Equal(new[] { "1:102:0" }, run(db));
    }
}

/*
 * Rebuilds the car-to-item combination table. For each loaded car, parallel matching steps gather
 * candidate items into a per-car ConcurrentDictionary keyed by the CataCacheRow hash. The
 * steel-join replacement and then parallel removal filters are applied, and the remaining rows are
 * bulk-copied into a temporary table, or the car is marked for removal if none remain. The
 * temporary table is truncated before a run, merged every NumCarsBetweenMerges cars when no debug
 * car id is set, and merged once more at the end, followed by a cleanup. Elapsed time per step
 * name is summed across all cars into Durations, which callers read after a run.
 */
namespace CatalogueUpdater.Business;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using CatalogueUpdater.Data;
using CatalogueUpdater.Data.Models;
using Lds.Common;

public class CataCache {
    /// <summary>
    /// In a run without a debug car id, a merge fires when the running car count reaches a multiple
    /// of this value, e.g. at cars 256 and 512; any remainder is merged after the loop.
    /// </summary>
    public static int NumCarsBetweenMerges = 256;

    private readonly CatalogueDataCache _cache;

    private readonly int? _debugCarId;

    /// <summary>
    /// Summed elapsed time per step name across every car and every run of this instance; it is
    /// concurrent because the steps of one car record their timings from parallel threads.
    /// </summary>
    public ConcurrentDictionary<string, TimeSpan> Durations = new ConcurrentDictionary<string, TimeSpan>();

    /// <summary>Enables selective processing of a single car when in Debug</summary>
    public CataCache(string navConnectionString, string webCacheConnectionString, int? debugCarId = null) {
        _cache = new CatalogueDataCache(navConnectionString, webCacheConnectionString);
        _debugCarId = debugCarId;
    }

    public List<int> GetIdsFromModelSerie(string brand, string modelSerieNo)
        => _cache.GetIdsFromModelSerie(brand, modelSerieNo);

    public List<int> GetIdsFromModelType(string brand, string modelSerieNo, string modelTypeNo)
        => _cache.GetIdsFromModelType(brand, modelSerieNo, modelTypeNo);

    /// <summary>
    /// Each id is loaded on its own and read back from CarInfos[0], processed, and then has its
    /// web-cache car info updated. After the loop the temporary table is merged, tyre sizes are
    /// updated and the cleanup runs. Unlike ProcessCars, it does not refresh the full cache first.
    /// </summary>
    public void ProcessSpecificCars(Action<string> writeLogLine, List<int> carIds) {
        var total = Stopwatch.StartNew();

        var currCar = 0;
        // Emptied first so that the merges only carry combinations from this run.
        _cache.TruncateTmpTable();

        foreach (var carId in carIds) {
            _cache.LoadCacheForSingleCar(carId);

            processCar(_cache.CarInfos[0], ref currCar, writeLogLine);
            updateCarInfoWebCache(_cache.CarInfos[0], writeLogLine);
        }

        writeLogLine($@"Processed {currCar} of {carIds.Count} Merging...");
        tryMergeTmpTable(writeLogLine);

        writeLogLine("Updating tyre sizes...");
        _cache.UpdateTyreSizes();

        timeAndLog("CLEAN_TABLE", runTenCleanTable);

        total.Stop();

        // Added to any earlier total, so running twice on one instance sums both runs.
        Durations.AddOrUpdate("TOTAL", s => total.Elapsed, (s, span) => span + total.Elapsed);
    }

    private void updateCarInfoWebCache(CarInfoDto car, Action<string> writeLogLine) =>
        _cache.UpdateCarInfoSingle(car.Id);

    /// <summary>
    /// The counter is raised before anything else, so cars skipped via TvingBredSmal still count.
    /// Any exception is logged with the car id and swallowed, so one failing car does not stop the
    /// surrounding loop.
    /// </summary>
    private void processCar(CarInfoDto car, ref int currCar, Action<string> writeLogLine) {
        try {
            var rows = new ConcurrentDictionary<int, CataCacheRow>();

            currCar++;

            // The merge runs before this car's rows are copied, so the rows of, for example, the
            // 256th car go into the next merge.
            if (_debugCarId == null && currCar % NumCarsBetweenMerges == 0) {
                writeLogLine($@"Processed {currCar} of {_cache.CarInfos.Count} Merging...");
                tryMergeTmpTable(writeLogLine);
            }

            // Returning here also skips the commit, so this car is neither copied nor added to
            // removals.
            if (car.TvingBredSmal) {
                return;
            }

            // These steps share only the rows dictionary. The steps matching "ALUFÆLG" and the
            // step matching "STÅLFÆLG" cannot produce the same item, and both "ALUFÆLG" steps use
            // the same float-fixing rule, so whichever step adds a shared item first yields an
            // equal row.
            var steps = new List<Action>() {
                () => timeAndLog("OE RIMS", runOneOriginalRims, car, rows),
                () => timeAndLog("CF RIMS", runTwoCounterfeitRims, car, rows),
                () => timeAndLog("STEEL", runThreeSteel, car, rows),
                () => timeAndLog("POSITIVE", runFourPositiveList, car, rows),
            };

            Parallel.ForEach(steps, p => { p(); });

            // Must run after all candidate steps finish, because it removes the steel-group rows
            // they added and replaces them with the car's explicit steel joins.
            runFiveSteelCarJoin(car, rows);

            var filterSteps = new List<Action>() {
                () => timeAndLog("FORBID_STEEL", runSixForbiddenSteel, rows),
                () => timeAndLog("FORBID_LIST", runSevenForbiddenList, rows),
                () => timeAndLog("SANITIZE", runEightSanitize, car, rows),
            };
            // The filters only remove keys, and removing an absent key does nothing, so their
            // order and overlap do not change the result.
            Parallel.ForEach(filterSteps, p => { p(); });

            runNineCommit(rows, car);
        } catch (Exception ex) {
            writeLogLine("Error processing car " + car.Id + ". Error was: \r\n" + ex);
        }
    }

    /// <summary>
    /// Refreshes the cache (passing the debug car id, or 0 when there is none) and truncates the
    /// temporary table. It then processes every car in CarInfos, does a final merge for the cars
    /// since the last periodic merge, and runs the cleanup.
    /// </summary>
    public void ProcessCars(Action<string> writeLogLine) {
        var total = Stopwatch.StartNew();

        _cache.RefreshCache(_debugCarId ?? 0);
        _cache.TruncateTmpTable();

        var currCar = 0;
        foreach (var car in _cache.CarInfos) {
            processCar(car, ref currCar, writeLogLine);
        }

        writeLogLine($@"Processed {currCar} of {_cache.CarInfos.Count} Merging...");
        tryMergeTmpTable(writeLogLine);

        timeAndLog("CLEAN_TABLE", runTenCleanTable);

        total.Stop();

        Durations.AddOrUpdate("TOTAL", s => total.Elapsed, (s, span) => span + total.Elapsed);
    }

    private void runOneOriginalRims(CarInfoDto car, ConcurrentDictionary<int, CataCacheRow> rows) {
        // SingleOrDefault yields null when no clamping entry matches, which makes clampingOk
        // accept every item; it throws if more than one entry matches.
        var carClamping = _cache.RimClamping.SingleOrDefault(p =>
            p.Kind == car.GetClampingType() &&
            p.Thread == car.GetClampingThread());

        var matchingItems = _cache.Items.Where(p =>
                p.PcdHul == car.PcdHul && /* ALF hul == CarInfo.CenterHul (tolerance -0.2 / +0.3) */
                p.VareType == "ALUFÆLG" && /* Rim PCD & AFS == Car PCD & AFS (tolerance +-2.3 both if not BM) */
                p.FælgGruppe == car.FælgGruppe &&
                p.BelastningsKategori <= car.BelastningsKategori &&
                p.CenterHul >= car.CenterHul &&
                car.CenterHul >= p.CenterHulMin &&
                rimSizeOk(car, p) &&
                etFits(car, p) &&
                centerHulOk(car, p) &&
                pcdOk(car, p) &&
                akselTrykOk(car, p) &&
                clampingOk(p, carClamping));

        // FloatFixing is set when neither of the item's PCD values equals the car's exactly,
        // meaning the item only passed pcdOk through the ±PcdModifier tolerance.
        addToRowsIfNotExists(rows, car, matchingItems, item =>
            item.PcdAfs1 != car.PcdAfs && item.PcdAfs2 != car.PcdAfs);
    }

    //  Step 2 Clone rims 
    //          ALF hul = CarInfo.CenterHul (tolerance -0.2 / +0.3)
    //          Rim PCD & AFS = Car PCD & AFS (tolerance +-2.3 both if not BM)
    //          Minwidth / maxwidth
    //          Rim size = OK && StatikGruppe = OK &&
    //                     (StatikGruppe != 1 || BMUdformning == 1)
    //          scratch
    private void runTwoCounterfeitRims(CarInfoDto car, ConcurrentDictionary<int, CataCacheRow> rows) {
        var carClamping = _cache.RimClamping.SingleOrDefault(p =>
            p.Kind == car.GetClampingType() &&
            p.Thread == car.GetClampingThread());

        // Differs from the first step by excluding Producent "REP" and by also accepting items
        // whose FælgGruppe is null or empty.
        var matchingItems = _cache.Items.Where(p =>
            p.PcdHul == car.PcdHul && /* ALF hul == CarInfo.CenterHul (tolerance -0.2 / +0.3) */
            p.VareType == "ALUFÆLG" && /* Rim PCD & AFS == Car PCD & AFS (tolerance +-2.3 both if not BM) */
            p.Producent != "REP" &&
            p.BelastningsKategori <= car.BelastningsKategori &&
            p.CenterHul >= car.CenterHul &&
            car.CenterHul >= p.CenterHulMin &&
            rimSizeOk(car, p) &&
            (p.FælgGruppe == car.FælgGruppe || string.IsNullOrEmpty(p.FælgGruppe)) &&
            centerHulOk(car, p) &&
            etFits(car, p) &&
            pcdOk(car, p) && akselTrykOk(car, p) &&
            clampingOk(p, carClamping));

        addToRowsIfNotExists(rows, car, matchingItems, item =>
            item.PcdAfs1 != car.PcdAfs && item.PcdAfs2 != car.PcdAfs);
    }

    private void runThreeSteel(CarInfoDto car, ConcurrentDictionary<int, CataCacheRow> rows) {
        var carClamping = _cache.RimClamping.SingleOrDefault(p =>
            p.Kind == car.GetClampingType() &&
            p.Thread == car.GetClampingThread());

        // Stricter than the two steps above: center hole and PCD must match exactly, and FælgStr
        // has only a lower bound, because pcdOk and rimSizeOk are not used here.
        var matchingItems = _cache.Items.Where(p =>
            p.PcdHul == car.PcdHul &&  /* ALF hul == CarInfo.CenterHul (tolerance -0.2 / +0.3) */
            p.BelastningsKategori <= car.BelastningsKategori &&
            p.FælgGruppe == car.FælgGruppe &&
            p.VareType == "STÅLFÆLG" &&
            p.CenterHul == car.CenterHul &&
            p.FælgStr >= car.FælgStørrelse &&
            p.FælgBredde >= car.FælgMin &&
            p.FælgBredde <= car.FælgMax &&
            (p.PcdAfs1 == car.PcdAfs || p.PcdAfs2 == car.PcdAfs) &&
            centerHulOk(car, p) && etFits(car, p) &&
            akselTrykOk(car, p) &&
            clampingOk(p, carClamping));

        /* Steel dont belong in CarCache */
        addToRowsIfNotExists(rows, car, matchingItems, item => false);
    }

    private void runFourPositiveList(CarInfoDto car, ConcurrentDictionary<int, CataCacheRow> rows) {
    }

    /// <summary>
    /// If the car has entries in SteelCarJoinsByCarId, every StatisticsGroup 2 row is dropped and
    /// each joined item is added back with FloatFixing false. A joined item is only required to
    /// exist in ItemsByItemId and to pass clampingOk; no other matching rule is applied to it.
    /// </summary>
    private void runFiveSteelCarJoin(CarInfoDto car, ConcurrentDictionary<int, CataCacheRow> rows) {
        // The query is lazy and is enumerated inside removeFromRows while keys are being removed,
        // which ConcurrentDictionary enumeration tolerates.
        var toBeRemoved = rows.Where(p =>
            p.Value.StatisticsGroup == 2 &&
            _cache.SteelCarJoinsByCarId.ContainsKey(p.Value.CatalogueCombinationCarId))
            .Select(p => p.Key);

        removeFromRows(rows, toBeRemoved);

        if (_cache.SteelCarJoinsByCarId.ContainsKey(car.Id)) {
            var carClamping = _cache.RimClamping.SingleOrDefault(p =>
                p.Kind == car.GetClampingType() &&
                p.Thread == car.GetClampingThread());

            var steelJoins = _cache.SteelCarJoinsByCarId[car.Id];

            foreach (var steelJoin in steelJoins) {
                if (!_cache.ItemsByItemId.ContainsKey(steelJoin.ItemId)) {
                    continue;
                }

                var item = _cache.ItemsByItemId[steelJoin.ItemId];

                if (!clampingOk(item, carClamping)) {
                    continue;
                }

                addToRowsIfNotExists(rows, car, new[] { item }, p => false);
            }
        }
    }

    private void runSixForbiddenSteel(ConcurrentDictionary<int, CataCacheRow> rows) {
        // Drops every StatisticsGroup 2 row whose car has ForbydStål set.
        var toBeRemoved = rows
            .Where(p =>
                p.Value.StatisticsGroup == 2 &&
                _cache.CarInfoById[p.Value.CatalogueCombinationCarId].ForbydStål)
            .Select(p => p.Key);

        removeFromRows(rows, toBeRemoved);
    }

    private void runSevenForbiddenList(ConcurrentDictionary<int, CataCacheRow> rows) {
        var toBeRemoved = new List<int>();

        // Scans the whole forbidden list for every car; entries for other cars only produce keys
        // that are absent from rows. Entries naming an unknown car or item number are skipped.
        foreach (var forbiddenListRow in _cache.ForbiddenList) {
            if (!_cache.CarInfoById.ContainsKey(forbiddenListRow.BilmodellerSpecId) ||
                !_cache.ItemsByItemNo.ContainsKey(forbiddenListRow.ItemNo)) {
                continue;
            }

            // Rebuilds the same key that CataCacheRow uses from the car id and item id, so the
            // matching row can be removed without constructing a row.
            var hash = CataCacheRow.GenerateHash(
                _cache.CarInfoById[forbiddenListRow.BilmodellerSpecId].Id,
                _cache.ItemsByItemNo[forbiddenListRow.ItemNo].ItemId);

            toBeRemoved.Add(hash);
        }

        removeFromRows(rows, toBeRemoved);
    }

    private void runEightSanitize(CarInfoDto car, ConcurrentDictionary<int, CataCacheRow> rows) {
    }

    /// <summary>
    /// A car left with no rows is recorded for removal. Otherwise its car id, item id and
    /// FloatFixing flags are bulk-copied into the temporary table for the next merge.
    /// </summary>
    private void runNineCommit(ConcurrentDictionary<int, CataCacheRow> rows, CarInfoDto car) {
        if (rows.IsEmpty) {
            _cache.AddCarToRemovals(car.Id);
        } else {
            var combinations = rows
                .Select(p => new CarItemCombinationDto(
                    p.Value.CatalogueCombinationCarId,
                    p.Value.AltItemId,
                    p.Value.FloatFixing))
                .ToList();
            _cache.BulkCopyToTmpTable(combinations);
        }
    }

    private void runTenCleanTable() {
        _cache.RunTableCleanup();
    }

    /// <summary>
    /// A merge failure surfacing as an AggregateException is flattened and logged rather than
    /// rethrown, so processing continues; other exception types propagate to the caller.
    /// </summary>
    private void tryMergeTmpTable(Action<string> writeLogLine) {
        try {
            Retry.Try(() => { _cache.MergeTmpTable(); }, TimeSpan.FromSeconds(60), 3);
        } catch (AggregateException ex) {
            ex = ex.Flatten();
            writeLogLine("SQL Error: " + ex.Message + "\r\n" + ex);
        }
    }

    /// <summary>
    /// Rows are keyed by their precomputed hash. TryAdd never overwrites, so the first row added
    /// for a key wins even if a later one carries a different FloatFixing.
    /// </summary>
    private void addToRowsIfNotExists(ConcurrentDictionary<int, CataCacheRow> rows,
                                      CarInfoDto car,
                                      IEnumerable<ItemDto> matchingItems,
                                      Func<ItemDto, bool> floatFixingFunc) {
        foreach (var item in matchingItems) {
            var row = new CataCacheRow(car, item, floatFixingFunc(item));
            var hashCode = row.GetHashCode();
            if (!rows.ContainsKey(hashCode)) {
                rows.TryAdd(hashCode, row);
            }
        }
    }

    private void removeFromRows(ConcurrentDictionary<int, CataCacheRow> rows, IEnumerable<int> keys) {
        foreach (var key in keys) {
            rows.TryRemove(key, out _);
        }
    }

    /// <summary>
    ///     Produceres en linje men også interessant at sortere ud som line
    /// </summary>
    private bool etFits(CarInfoDto car, ItemDto item) {
        // Example: with EtMin 35 and EtMax 45, an item with Et 40 passes. When both ETMin2 and
        // ETMax2 are non-zero, that second range is checked only after the first passes, so Et
        // must lie in both.
        var carETFits = item.Et >= car.EtMin && item.Et <= car.EtMax;

        if (carETFits && car.ETMin2 != 0 && car.ETMax2 != 0) {
            carETFits = item.Et >= car.ETMin2 && item.Et <= car.ETMax2;
        }

        var plugsFit1 = true;
        var plugsFit2 = true;

        // Half the rim width scaled by 25.4, e.g. FælgBredde 7 gives 88.9. With Et 40, the outward
        // extent is 48.9 and the inward extent 128.9, and each is compared against its clearance
        // limit.
        var centerOffset = item.FælgBredde * 25.4m / 2;

        // A zero limit is skipped, so a car with all four limits at zero passes this part.
        // Otherwise the item must fit within either the first or the second pair of limits.
        if (car.PladsUd1 != 0) {
            plugsFit1 &= centerOffset - item.Et < car.PladsUd1;
        }

        if (car.PladsInd1 != 0) {
            plugsFit1 &= centerOffset + item.Et < car.PladsInd1;
        }

        if (car.PladsUd2 != 0) {
            plugsFit2 &= centerOffset - item.Et < car.PladsUd2;
        }

        if (car.PladsInd2 != 0) {
            plugsFit2 &= centerOffset + item.Et < car.PladsInd2;
        }

        return carETFits && (plugsFit1 || plugsFit2);
    }

    private static bool centerHulOk(CarInfoDto car, ItemDto p) {
        // Absolute difference of the two center-hole values. The item is accepted when the car's
        // value is at least 75 or the difference is under 0.3 or above 0.8; e.g. car 57.1 with
        // item 57.6 (difference 0.5) is rejected, while item 60.1 is accepted.
        var centerHulDiff = car.CenterHul - p.CenterHul > 0 ? car.CenterHul - p.CenterHul : -(car.CenterHul - p.CenterHul);

        return car.CenterHul >= 75 || centerHulDiff < 0.3m || centerHulDiff > 0.8m;
    }

    private static bool akselTrykOk(CarInfoDto car, ItemDto p) {
        // Because && binds tighter than ||, this reads (A && B) || C. The item passes when the
        // car's BelastningsKategori is 2 or the item's is 1 and one of the three loads is zero, or
        // else when both axle loads are at most twice BelastningMax; e.g. BelastningMax 700 allows
        // axle loads up to 1400.
        return (car.BelastningsKategori == 2 || p.BelastningsKategori == 1) && 
            (car.AkselTrykBag == 0.00m || car.AkselTrykFor == 0.00m || p.BelastningMax == 0.00m) || 
            (car.AkselTrykBag <= 2 * p.BelastningMax && car.AkselTrykFor <= 2 * p.BelastningMax);
    }

    private static bool pcdOk(CarInfoDto car, ItemDto p) {
        // An exact match on either PCD value passes. Otherwise, unless BmIntern is set, either
        // value within ±PcdModifier is enough, e.g. car 112 accepts values from 109.7 to 114.3.
        return p.PcdAfs1 == car.PcdAfs || p.PcdAfs2 == car.PcdAfs ||
               !p.BmIntern && (p.PcdAfs1 >= car.PcdAfs - PcdModifier &&
                               p.PcdAfs1 <= car.PcdAfs + PcdModifier ||
                               p.PcdAfs2 >= car.PcdAfs - PcdModifier &&
                               p.PcdAfs2 <= car.PcdAfs + PcdModifier);
    }

    private static bool clampingOk(ItemDto item, RimClamping? carClamping) {
        // With no clamping entry for the car, no item is rejected on clamping.
        if (carClamping == null) {
            return true;
        }

        // Only Protection rims need to be checked
        if (item.StatistikGruppe != 1 && item.StatistikGruppe != 2) {
            return true;
        }

        // Only flat-seat rims need to be checked
        if (item.BMUdformning != BMUdformning.FLAD) {
            return true;
        }

        // Reached only for flat-seat rims in statistics group 1 or 2.
        return carClamping.AllowFlatClamping;
    }

    public const decimal PcdModifier = 2.3m;

    private static bool rimSizeOk(CarInfoDto car, ItemDto p) {
        // Spare tire is (almost) always OK
        if (p.VareType == "SPARE") {
            return true;
        }

        // Size must lie within FælgStørrelse..FælgStørrelseMax and width within FælgMin..FælgMax,
        // all bounds inclusive.
        return p.FælgStr >= car.FælgStørrelse &&
               p.FælgStr <= car.FælgStørrelseMax &&
               p.FælgBredde >= car.FælgMin &&
               p.FælgBredde <= car.FælgMax;
    }

    /// <summary>
    /// Runs a step and adds its elapsed time to Durations under the given name. The three overloads
    /// differ only in the step's parameters, and AddOrUpdate keeps the sums correct when steps of
    /// one car finish on parallel threads.
    /// </summary>
    private void timeAndLog<T>(string name,
                               Action<T, ConcurrentDictionary<int, CataCacheRow>> action,
                               T arg,
                               ConcurrentDictionary<int, CataCacheRow> rows) {
        var sw = Stopwatch.StartNew();
        action(arg, rows);
        sw.Stop();
        Durations.AddOrUpdate(name, s => sw.Elapsed, (s, span) => span + sw.Elapsed);
    }

    private void timeAndLog(string name, Action<ConcurrentDictionary<int, CataCacheRow>> action, ConcurrentDictionary<int, CataCacheRow> rows) {
        var sw = Stopwatch.StartNew();
        action(rows);
        sw.Stop();
        Durations.AddOrUpdate(name, s => sw.Elapsed, (s, span) => span + sw.Elapsed);
    }

    private void timeAndLog(string name, Action action) {
        var sw = Stopwatch.StartNew();
        action();
        sw.Stop();
        Durations.AddOrUpdate(name, s => sw.Elapsed, (s, span) => span + sw.Elapsed);
    }
}

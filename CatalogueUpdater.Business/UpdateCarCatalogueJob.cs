/*
 * Job entry point that builds a CataCache from the "Navision" and "Webcache" connection strings,
 * runs a full ProcessCars pass without a debug car, and prints each step's duration.
 */
using System;
using System.Configuration;
using IgorJobBase;

namespace CatalogueUpdater.Business;

public class UpdateCarCatalogueJob : IgorJobBase<UpdateCarCatalogueJob> {
    public UpdateCarCatalogueJob()
        : base("UpdateCarCatalogue", "UpdateCarCatalogue", "Maintains Webcache.Inventory.CarItemCombinations") {
    }

    protected override void Run(Action<string> output, Action<string> outputLine, params object?[] args) {
        outputLine("Running maintenence");
        var connectionStrings = ConfigurationManager.ConnectionStrings;

        var cata = new CataCache(connectionStrings["Navision"].ConnectionString,
                                 connectionStrings["Webcache"].ConnectionString);

        cata.ProcessCars(outputLine);

        // Each entry is a total across all cars, with TOTAL covering the whole run.
        foreach (var duration in cata.Durations) {
            outputLine($"[STEP:{duration.Key}] Completed in {duration.Value}");
        }

        outputLine("Done.");
    }
}

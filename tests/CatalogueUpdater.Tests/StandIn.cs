/*
 * Gives each test its own SQLite file served by a TdsServer, so the code under test connects with
 * SQL Server connection strings while the test writes rows and reads results through SQLite
 * directly. Car and Rim fill a default row and apply the test's changes before inserting it, and
 * Rows, Pairs and Calls turn query results into colon-joined strings for comparison.
 */
namespace CatalogueUpdater.Tests;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using SqlServerStandIn;

/// <summary>
/// The SQL Server stand-in on a fresh SQLite file, with rows the test writes. A car's rims share its
/// bolt hole count (PCDHul = car id), so each car meets only its own rims.
/// </summary>
public sealed class StandIn : IDisposable {
    private readonly string _file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
    private readonly TdsServer _server;

    public StandIn() {
        // Port 0 is passed here, and the connection strings use whatever Port reports afterwards.
        _server = new TdsServer(_file, 0);
    }

    public string Navision => connectionString("Navision");
    public string Webcache => connectionString("WebCache");

    private string connectionString(string database) =>
        $"Data Source=127.0.0.1,{_server.Port};Initial Catalog={database};User ID=test;Password=test;Encrypt=False";

    public void Car(int id, params (string Column, object Value)[] changes) {
        var spec = new Dictionary<string, object> {
            ["Id"] = id, ["Bilmærke"] = "VW", ["Modelserie"] = "GOLF", ["Modeltype"] = "T" + id, ["KatalogType2"] = "ALUFÆLGE",
            ["PcdAfs"] = 112, ["PCDHul"] = id, ["CenterHul"] = 57.1, ["BelastningsKategori"] = 2, ["Fælggruppe"] = "A",
            ["FælgStørrelse"] = 15, ["FælgStørrelseMax"] = 18, ["ETMin"] = 35, ["ETMax"] = 50, ["FælgMin"] = 6, ["FælgMax"] = 8,
            ["AkseltrykFor"] = 1000, ["AkseltrykBag"] = 1000, ["TvingBredSmal"] = 0, ["ETMin2"] = 0, ["ETMax2"] = 0,
            ["PladsInd1"] = 0, ["PladsUd1"] = 0, ["PladsInd2"] = 0, ["PladsUd2"] = 0, ["B_M"] = 0, ["B_M str_"] = 0,
        };
        var type = new Dictionary<string, object> {
            ["BilMærke"] = "VW", ["ModelSerie"] = "GOLF", ["ModelType"] = "T" + id, ["KatalogType2"] = "ALUFÆLGE", ["ForbydStål"] = 0,
        };
        // A change goes to the type row only when that row has exactly that key and the key is not
        // KatalogType2. So ForbydStål lands in EW$ModelTypeSpec, while KatalogType2 and Modelserie
        // (the type row spells it ModelSerie) change only the spec row, and any unknown column is
        // added to the spec row.
        foreach (var (column, value) in changes) {
            (type.ContainsKey(column) && column != "KatalogType2" ? type : spec)[column] = value;
        }

        Insert("EW$BilModellerSpec", spec);
        Insert("EW$ModelTypeSpec", type);
    }

    public void Rim(int itemId, int carId, params (string Column, object Value)[] changes) {
        var item = new Dictionary<string, object> {
            ["Nummer"] = "R" + itemId, ["AlternativtVarenr"] = itemId.ToString(), ["Skjules"] = 0, ["SkjulesInternet"] = 0,
            ["VareType"] = "ALUFÆLG", ["PCDhul"] = carId, ["Centerhul"] = 57.1, ["CenterhulMin"] = 50, ["BelastningsKategori"] = 1,
            ["Fælggruppe"] = "A", ["Fælgstr"] = 16, ["ET"] = 40, ["Fælgbredde"] = 7, ["PCDAfs1"] = 112, ["PCDAfs2"] = 0,
            ["BM_Intern"] = 0, ["BelastningMax"] = 600, ["Producent"] = "X", ["StatistikGruppe"] = 1, ["BMUdformning"] = 2,
        };
        // Changes replace defaults or add columns the defaults lack.
        foreach (var (column, value) in changes) {
            item[column] = value;
        }

        Insert("EW$Vare", item);
    }

    public void Insert(string table, IDictionary<string, object> row) =>
        Execute($"INSERT INTO [{table}] ([{string.Join("], [", row.Keys)}]) VALUES ({string.Join(", ", row.Keys.Select((k, i) => "@p" + i))})",
                row.Values.ToArray());

    public void Execute(string sql, params object[] values) {
        using var db = open();
        var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        for (var i = 0; i < values.Length; i++) {
            cmd.Parameters.AddWithValue("@p" + i, values[i]);
        }

        cmd.ExecuteNonQuery();
    }

    /// <summary>Each row of a query as its values joined by ':'.</summary>
    public List<string> Rows(string sql) {
        using var db = open();
        var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        using var reader = cmd.ExecuteReader();
        var rows = new List<string>();
        while (reader.Read()) {
            // string.Join formats each value with ToString, so a row reads like 1:102:0.
            rows.Add(string.Join(":", Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue)));
        }

        return rows;
    }

    /// <summary>inventory.CarItemCombinations as CarId:ItemId:IsFloatFixing.</summary>
    public List<string> Pairs() => Rows("SELECT CarId, ItemId, IsFloatFixing FROM CarItemCombinations ORDER BY CarId, ItemId");

    /// <summary>
    /// Calls come back in the order they were recorded, and an empty argument list leaves a
    /// trailing colon, as in CarTyreSizes Build:.
    /// </summary>
    public List<string> Calls() => Rows("SELECT Name, Arguments FROM ProcedureCalls ORDER BY rowid");

    private SqliteConnection open() {
        // Pooling is off so that disposing a connection really closes the file, which keeps the
        // File.Delete in Dispose from meeting a pooled handle.
        var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = _file, Pooling = false }.ToString());
        db.Open();
        return db;
    }

    public void Dispose() {
        // The server is stopped before the file it serves is deleted.
        _server.Dispose();
        File.Delete(_file);
    }
}

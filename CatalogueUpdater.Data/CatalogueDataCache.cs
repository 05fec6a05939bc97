/*
 * Loads car specifications, forbidden car/item pairs, items, steel car joins and clamping rows
 * from the database behind the first connection string. It keeps them in lists and indexes them in
 * dictionaries for lookup by id or item number, and writes car/item combinations to the web cache
 * through a temp table. Call RefreshCache or LoadCacheForSingleCar before reading any indexed
 * property, because those properties stay null until one of them runs. Combinations flow through
 * TruncateTmpTable, then BulkCopyToTmpTable, then MergeTmpTable. Car ids queued with
 * AddCarToRemovals are stored in a shared bag that RunTableCleanup reads later.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using CatalogueUpdater.Data.Models;
using Dapper;

namespace CatalogueUpdater.Data
{
    public class CatalogueDataCache
    {
        /// <summary>
        /// Used for every read of specifications and items, and also by RunTableCleanup, which
        /// reaches the web cache tables by three-part names.
        /// </summary>
        private readonly string _navConnectionString;
        /// <summary>
        /// Used for the temp table, the merge and the stored procedures that rebuild car info and
        /// tyre sizes.
        /// </summary>
        private readonly string _webCacheConnectionString;

        #region Public Properties

        public List<CarInfoDto> CarInfos { get; private set; }
        /// <summary>
        /// Keyed on CarInfoDto.Id; ToDictionary throws if the loaded rows repeat an Id.
        /// </summary>
        public Dictionary<int, CarInfoDto> CarInfoById { get; private set; }
        public List<RimClamping> RimClamping { get; private set; }
        public List<ForbudtListenDto> ForbiddenList { get; private set; }
        /// <summary>
        /// Groups every forbidden row by car id. A car with no forbidden items has no entry here,
        /// so a lookup must allow for a missing key.
        /// </summary>
        public Dictionary<int, List<ForbudtListenDto>> ForbiddenListByCarId { get; private set; }
        public Dictionary<string, List<ForbudtListenDto>> ForbiddenListByItemNo { get; private set; }
        public List<ItemDto> Items { get; private set; }
        /// <summary>
        /// Built with ToDictionary, so two visible items with the same ItemNo make the refresh
        /// throw.
        /// </summary>
        public Dictionary<string, ItemDto> ItemsByItemNo { get; private set; }
        public Dictionary<int, ItemDto> ItemsByItemId { get; private set; }
        public List<SteelCarJoinDto> SteelCarJoins { get; private set; }
        /// <summary>
        /// Each key holds all steel joins for one car. Cars without joins are absent, as the
        /// grouping only creates keys that occur.
        /// </summary>
        public Dictionary<int, List<SteelCarJoinDto>> SteelCarJoinsByCarId { get; private set; }
        public Dictionary<int, List<SteelCarJoinDto>> SteelCarJoinsByItemId { get; private set; }
        /// <summary>
        /// A ConcurrentBag, so AddCarToRemovals can be called from parallel workers without
        /// locking. Nothing here empties it, so ids stay queued after RunTableCleanup runs.
        /// </summary>
        public ConcurrentBag<int> CarsToRemove { get; private set; } = new ConcurrentBag<int>();

        #endregion Public Properties

        #region Private Constants

        private const int minute = 60;
        /// <summary>
        /// 60 * 30 = 1800 seconds. It applies only to the truncate, bulk copy, merge, tyre size
        /// build and cleanup procedure. The other queries use the provider's default command
        /// timeout.
        /// </summary>
        private const int timeoutSeconds = minute * 30;

        #endregion Private Constants

        #region Constructors

        public CatalogueDataCache(string navConnectionString, string webCacheConnectionString)
        {
            _navConnectionString = navConnectionString;
            _webCacheConnectionString = webCacheConnectionString;
        }

        #endregion Constructors

        #region Public Methods

        /// <summary>
        /// Returns the ids of every specification row with catalogue type 'ALUFÆLGE' for the given
        /// brand and model series. The values travel as Dapper parameters, and a result with no
        /// matches comes back as an empty list, not null.
        /// </summary>
        public List<int> GetIdsFromModelSerie(string brand, string modelSerieNo)
        {
            using (var sqlConn = new SqlConnection(_navConnectionString))
            {
                sqlConn.Open();

                return sqlConn.Query<int>(@"
select s.Id 
from EW$BilModellerSpec s 
where s.KatalogType2 = 'ALUFÆLGE' 
and s.BilMærke = @brand
and s.ModelSerie = @modelSerie",
                new { brand, modelSerie = modelSerieNo })
                .ToList();
            }
        }

        /// <summary>
        /// Same as GetIdsFromModelSerie, but it also filters on model type, so it returns a subset
        /// of that method's ids for the same brand and series.
        /// </summary>
        public List<int> GetIdsFromModelType(string brand, string modelSerieNo, string modelTypeNo)
        {
            using (var sqlConn = new SqlConnection(_navConnectionString))
            {
                sqlConn.Open();

                return sqlConn.Query<int>(@"
select s.Id 
from EW$BilModellerSpec s 
where s.KatalogType2 = 'ALUFÆLGE' 
and s.BilMærke = @brand
and s.ModelSerie = @modelSerie
and s.Modeltype = @modelType",
                new { brand, modelSerie = modelSerieNo, modelType = modelTypeNo })
                .ToList();
            }
        }

        /// <summary>
        /// Replaces every list and dictionary with a fresh load. A debugCarId above zero keeps only
        /// that car. For example, debugCarId 42 still runs the full specification query but leaves
        /// CarInfos holding at most the row with Id 42. The forbidden list, items and steel joins
        /// are not narrowed. All queries share one open connection, and the indexes are built after
        /// it closes.
        /// </summary>
        public void RefreshCache(int debugCarId = 0)
        {
            #region SQL
            using (var sqlConn = new SqlConnection(_navConnectionString))
            {
                sqlConn.Open();
                // The inner join keeps only specifications that have a matching model type row,
                // also of type 'ALUFÆLGE'. The CASE turns ForbydStål into a strict bit, so a null
                // becomes 0 (false).
                CarInfos = sqlConn.Query<CarInfoDto>(@"
select s.Id						          Id
	   , s.PcdAfs					        PcdAfs
	   , s.PCDHul					        PcdHul
	   , s.CenterHul				      CenterHul
	   , s.BelastningsKategori	  BelastningsKategori
	   , s.Fælggruppe				      FælgGruppe
	   , s.FælgStørrelse			    FælgStørrelse
	   , s.FælgStørrelseMax		    FælgStørrelseMax
	   , s.ETMin					        EtMin
	   , s.ETMax					        EtMax
	   , s.FælgMin				        FælgMin
	   , s.FælgMax					        FælgMax
	   , s.AkseltrykFor			      AkselTrykFor
	   , s.AkseltrykBag			      AkselTrykBag
	   , cast((case
        when t.ForbydStål=1
        then 1
        else 0
        end) as bit)            ForbydStål
	   , s.[StandardET]
	   , s.[StandardET2]
	   , s.[TilbydBredSmal]
       , s.[TvingBredSmal]
	   , s.[PladsInd1]
	   , s.[PladsUd1]
	   , s.[PladsInd2]
	   , s.[PladsUd2]
	   , s.[FælgStørrelseMax2]
	   , s.[FælgMax2]
	   , s.[PCDHul2]
	   , s.[PCDAfstand2]
	   , s.[Centerhul2]
	   , s.[MaxGevindLængde2]
	   , s.[PCDafs2]
	   , s.[ET2]
	   , s.[ETMin2]
	   , s.[ETMax2]
	   , s.[B_M] [ClampingType]
	   , s.[B_M str_] [ClampingThread]
from EW$BilModellerSpec s
inner join EW$ModelTypeSpec t
	on t.BilMærke = s.Bilmærke
	and t.ModelSerie = s.Modelserie
	and t.ModelType = s.Modeltype
where s.KatalogType2 = 'ALUFÆLGE'
and t.KatalogType2 = 'ALUFÆLGE'
").ToList();
                if (debugCarId > 0)
                {
                    CarInfos = CarInfos.Where(p => p.Id == debugCarId).ToList();
                }

                ForbiddenList = sqlConn.Query<ForbudtListenDto>(@"
select f.BilmodellerspecID		  BilmodellerSpecId
	   , f.VareNr					        ItemNo
from EW$ForbudtListen f
").ToList();

                // Hidden items and items hidden from the internet are excluded, and only the four
                // listed item types load. Casting AlternativtVarenr to int makes the whole query
                // fail if any selected row holds a value that is not an integer.
                Items = sqlConn.Query<ItemDto>(@"
select v.Nummer					        ItemNo
	   , cast(v.AlternativtVarenr 
		  				as int)		          ItemId
	   , v.PCDhul					        PcdHul
	   , v.VareType				        VareType
	   , v.Centerhul				      CenterHul
	   , v.BelastningsKategori	  BelastningsKategori
	   , v.CenterhulMin			      CenterHulMin
	   , v.Fælggruppe				      FælgGruppe
	   , v.Fælgstr					        FælgStr
	   , v.ET						          Et
	   , v.Fælgbredde				      FælgBredde
	   , v.PCDAfs1					        PcdAfs1
	   , v.PCDAfs2					        PcdAfs2
	   , cast((case 
		    when v.BM_Intern=1
		    then 1
		    else 0
		    end) as bit)			      BmIntern
	   , v.BelastningMax			    BelastningMax
	   , v.Producent				      Producent
     , v.StatistikGruppe        StatistikGruppe
     , v.BMUdformning						BMUdformning
from EW$Vare v
where v.Skjules = 0
and v.SkjulesInternet = 0
and v.VareType in ('ALUFÆLG','STÅLFÆLG','SPARE','OLIE')
").ToList();

                // Rows with no car id or an empty item id are dropped before the cast to int, so
                // empty strings never reach the cast.
                SteelCarJoins = sqlConn.Query<SteelCarJoinDto>(@"
select s.BilModelId				      BilModelId
  	 , cast(s.VareId as int)	  ItemId
from EW$Lds_SteelCar_Join s
where s.BilModelId > 0 
and len(s.VareId) > 0
").ToList();

                RimClamping = sqlConn.Query<RimClamping>(@"SELECT [Id] [Id], [Type] [Kind], [Gevind] [Thread], [Tillad flad bespænding] [AllowFlatClamping] FROM [EW$Bespænding]")
					.ToList();
            }

            #endregion SQL

            // CarInfos is already filtered when debugCarId is set, so both branches index the same
            // rows.
            if (debugCarId > 0)
			{
                CarInfoById = CarInfos
                   .Where(p => p.Id == debugCarId)
                   .ToDictionary(p => p.Id, p => p);
            }
            else
			{
                CarInfoById = CarInfos
                   .ToDictionary(p => p.Id, p => p);
            }

            // The forbidden list is indexed both ways, so a check can start from either the car or
            // the item number. Both indexes are rebuilt from the same list, so they always
            // describe the same rows.
            ForbiddenListByCarId = ForbiddenList
                .GroupBy(p => p.BilmodellerSpecId)
                .ToDictionary
                (
                    p => p.Key,
                    p => p.ToList()
                );

            ForbiddenListByItemNo = ForbiddenList
                .GroupBy(p => p.ItemNo)
                .ToDictionary
                (
                    p => p.Key,
                    p => p.ToList()
                );

            ItemsByItemNo = Items
                .ToDictionary(p => p.ItemNo, p => p);

            // ItemId comes from the cast item number. Duplicate values there make this
            // ToDictionary throw after ItemsByItemNo has already been replaced.
            ItemsByItemId = Items
                .ToDictionary(p => p.ItemId, p => p);

            SteelCarJoinsByCarId = SteelCarJoins
                .GroupBy(p => p.BilModelId)
                .ToDictionary
                (
                    p => p.Key,
                    p => p.ToList()
                );

            SteelCarJoinsByItemId = SteelCarJoins
                .GroupBy(p => p.ItemId)
                .ToDictionary
                (
                    p => p.Key,
                    p => p.ToList()
                );
        }

        /// <summary>
        /// Loads the same shapes as RefreshCache, but filters specifications, forbidden rows and
        /// steel joins to one car in SQL. Items and clamping rows still load in full. It overwrites
        /// the properties, so any earlier full cache is replaced by this one car's view.
        /// </summary>
        public void LoadCacheForSingleCar(int carId)
        {
            #region SQL
            using (var sqlConn = new SqlConnection(_navConnectionString))
            {
                sqlConn.Open();
                // An id with no matching specification, or whose model type row is missing or of
                // another type, gives an empty CarInfos and an empty CarInfoById.
                CarInfos = sqlConn.Query<CarInfoDto>(@"
select s.Id						          Id
	   , s.PcdAfs					        PcdAfs
	   , s.PCDHul					        PcdHul
	   , s.CenterHul				      CenterHul
	   , s.BelastningsKategori	  BelastningsKategori
	   , s.Fælggruppe				      FælgGruppe
	   , s.FælgStørrelse			    FælgStørrelse
	   , s.FælgStørrelseMax		    FælgStørrelseMax
	   , s.ETMin					        EtMin
	   , s.ETMax					        EtMax
	   , s.FælgMin				        FælgMin
	   , s.FælgMax					        FælgMax
	   , s.AkseltrykFor			      AkselTrykFor
	   , s.AkseltrykBag			      AkselTrykBag
	   , cast((case
        when t.ForbydStål=1
        then 1
        else 0
        end) as bit)            ForbydStål
	   , s.[StandardET]
	   , s.[StandardET2]
	   , s.[TilbydBredSmal]
       , s.[TvingBredSmal]
	   , s.[PladsInd1]
	   , s.[PladsUd1]
	   , s.[PladsInd2]
	   , s.[PladsUd2]
	   , s.[FælgStørrelseMax2]
	   , s.[FælgMax2]
	   , s.[PCDHul2]
	   , s.[PCDAfstand2]
	   , s.[Centerhul2]
	   , s.[MaxGevindLængde2]
	   , s.[PCDafs2]
	   , s.[ET2]
	   , s.[ETMin2]
	   , s.[ETMax2]
	   , s.[B_M] [ClampingType]
	   , s.[B_M str_] [ClampingThread]
from EW$BilModellerSpec s
inner join EW$ModelTypeSpec t
	on t.BilMærke = s.Bilmærke
	and t.ModelSerie = s.Modelserie
	and t.ModelType = s.Modeltype
where s.KatalogType2 = 'ALUFÆLGE'
and t.KatalogType2 = 'ALUFÆLGE'
 and s.Id = @carId", new
{
    carId
}).ToList();

                ForbiddenList = sqlConn.Query<ForbudtListenDto>(@"
select f.BilmodellerspecID		  BilmodellerSpecId
	   , f.VareNr					        ItemNo
from EW$ForbudtListen f
 where f.BilmodellerspecID = @carId", new
{
    carId
}).ToList();

                Items = sqlConn.Query<ItemDto>(@"
select v.Nummer					        ItemNo
	   , cast(v.AlternativtVarenr 
		  				as int)		          ItemId
	   , v.PCDhul					        PcdHul
	   , v.VareType				        VareType
	   , v.Centerhul				      CenterHul
	   , v.BelastningsKategori	  BelastningsKategori
	   , v.CenterhulMin			      CenterHulMin
	   , v.Fælggruppe				      FælgGruppe
	   , v.Fælgstr					        FælgStr
	   , v.ET						          Et
	   , v.Fælgbredde				      FælgBredde
	   , v.PCDAfs1					        PcdAfs1
	   , v.PCDAfs2					        PcdAfs2
	   , cast((case 
		    when v.BM_Intern=1
		    then 1
		    else 0
		    end) as bit)			      BmIntern
	   , v.BelastningMax			    BelastningMax
	   , v.Producent				      Producent
     , v.StatistikGruppe        StatistikGruppe
     , v.BMUdformning						BMUdformning
from EW$Vare v
where v.Skjules = 0
and v.SkjulesInternet = 0
and v.VareType in ('ALUFÆLG','STÅLFÆLG','SPARE','OLIE')
").ToList();

                SteelCarJoins = sqlConn.Query<SteelCarJoinDto>(@"
select s.BilModelId				      BilModelId
  	 , cast(s.VareId as int)	  ItemId
from EW$Lds_SteelCar_Join s
where s.BilModelId > 0 
and len(s.VareId) > 0
 and s.BilModelId = @carId", new
 {
     carId
 }).ToList();

                RimClamping = sqlConn.Query<RimClamping>(@"SELECT [Id] [Id], [Type] [Kind], [Gevind] [Thread], [Tillad flad bespænding] [AllowFlatClamping] FROM [EW$Bespænding]")
					.ToList();
            }

            #endregion SQL

            // No debug filter is needed here, because the queries already returned only the
            // requested car.
            CarInfoById = CarInfos
               .ToDictionary(p => p.Id, p => p);

            ForbiddenListByCarId = ForbiddenList
                .GroupBy(p => p.BilmodellerSpecId)
                .ToDictionary
                (
                    p => p.Key,
                    p => p.ToList()
                );

            ForbiddenListByItemNo = ForbiddenList
                .GroupBy(p => p.ItemNo)
                .ToDictionary
                (
                    p => p.Key,
                    p => p.ToList()
                );

            ItemsByItemNo = Items
                .ToDictionary(p => p.ItemNo, p => p);

            ItemsByItemId = Items
                .ToDictionary(p => p.ItemId, p => p);

            SteelCarJoinsByCarId = SteelCarJoins
                .GroupBy(p => p.BilModelId)
                .ToDictionary
                (
                    p => p.Key,
                    p => p.ToList()
                );

            SteelCarJoinsByItemId = SteelCarJoins
                .GroupBy(p => p.ItemId)
                .ToDictionary
                (
                    p => p.Key,
                    p => p.ToList()
                );
        }

        /// <summary>
        /// Only queues the id. The rows are deleted later by RunTableCleanup.
        /// </summary>
        public void AddCarToRemovals(int carId)
        {
            CarsToRemove.Add(carId);
        }

        /// <summary>
        /// Clears leftovers from an earlier run that failed before MergeTmpTable, which would
        /// otherwise be merged with the new batch.
        /// </summary>
        public void TruncateTmpTable()
        {
            using (var sqlConn = new SqlConnection(_webCacheConnectionString))
            {
                sqlConn.Open();
                sqlConn.Execute(@"TRUNCATE TABLE [WebCache].[dbo].[CarItemCombinations_tmp]", commandTimeout: timeoutSeconds);
            }
        }

        /// <summary>
        /// Copies the combinations into an in-memory table whose column names match the temp table,
        /// then streams it to the server. Appending across several calls is allowed, because the
        /// merge only runs when MergeTmpTable is called.
        /// </summary>
        public void BulkCopyToTmpTable(List<CarItemCombinationDto> carItemCombinationDtos)
        {
            DataTable dataTableWithCombinations = new DataTable();
            dataTableWithCombinations.Columns.Add("CarId", typeof(int));
            dataTableWithCombinations.Columns.Add("ItemId", typeof(int));
            dataTableWithCombinations.Columns.Add("IsFloatFixing", typeof(bool));

            foreach (var combination in carItemCombinationDtos)
            {
                DataRow dataRow = dataTableWithCombinations.NewRow();
                dataRow.SetField("CarId", combination.CarId);
                dataRow.SetField("ItemId", combination.ItemId);
                dataRow.SetField("IsFloatFixing", combination.IsFloatFixing);
                dataTableWithCombinations.Rows.Add(dataRow);
            }

            using (var sqlConn = new SqlConnection(_webCacheConnectionString))
            {
                sqlConn.Open();
                // Batches of 1000 mean 2,500 combinations go in three round trips: 1000, 1000 and
                // 500. No transaction is set, so a failure partway leaves the earlier batches in
                // the temp table.
                using var bulkCopy = new SqlBulkCopy(sqlConn);
                bulkCopy.ColumnMappings.Add("CarId", "CarId");
                bulkCopy.ColumnMappings.Add("ItemId", "ItemId");
                bulkCopy.ColumnMappings.Add("IsFloatFixing", "IsFloatFixing");
                // The schema-qualified name resolves against the database named in the web cache
                // connection string, unlike the truncate and merge, which name the database.
                bulkCopy.DestinationTableName = "[dbo].[CarItemCombinations_tmp]";
                bulkCopy.BulkCopyTimeout = timeoutSeconds;
                bulkCopy.BatchSize = 1000;
                bulkCopy.WriteToServer(dataTableWithCombinations);
            }
        }

        /// <summary>
        /// Applies the temp table to the live combinations. The target is narrowed to cars present
        /// in the temp table, so the delete branch removes stale rows only for those cars, and cars
        /// absent from this batch keep their rows. Matches update IsFloatFixing only when it
        /// changed, and new pairs are inserted. The temp table is emptied inside the same
        /// transaction.
        /// </summary>
        public void MergeTmpTable()
        {
            using (var sqlConn = new SqlConnection(_webCacheConnectionString))
            {
                sqlConn.Open();
                // With xact_abort on, any runtime error rolls back the merge and the truncate
                // together, so a failed merge leaves the temp table filled for a retry.
                sqlConn.Execute(@"
set xact_abort on
begin tran

;with target as (
	select CarId, ItemId, IsFloatFixing
	from webcache.inventory.CarItemCombinations
	where Carid in (select distinct carid from webcache.[dbo].[CarItemCombinations_tmp])
)
MERGE target
USING webcache.[dbo].[CarItemCombinations_tmp] source
	ON target.ItemId = source.ItemId
	AND target.CarId = source.CarId
WHEN MATCHED AND target.IsFloatFixing <> source.IsFloatFixing THEN	
	UPDATE SET target.IsFloatFixing = source.IsFloatFixing
WHEN NOT MATCHED BY TARGET THEN 
	INSERT (CarId, ItemId, IsFloatFixing)
	VALUES (source.CarId, source.ItemId, source.IsFloatFixing)
WHEN NOT MATCHED BY SOURCE
THEN
	DELETE;

truncate table webcache.[dbo].[CarItemCombinations_tmp]

commit tran
", commandTimeout: timeoutSeconds);
            }
        }

        /// <summary>
        /// Runs the single-car transfer procedure with the provider's default timeout rather than
        /// the 1800 seconds used elsewhere.
        /// </summary>
        public void UpdateCarInfoSingle(int carId)
        {
            using (var sqlConn = new SqlConnection(_webCacheConnectionString))
            {
                sqlConn.Open();
                sqlConn.Execute(@"EXEC [inventory].[CarInfo Transfer Single] @carId", new { carId });
            }
        }

		public void UpdateTyreSizes()
		{
			using (var sqlConn = new SqlConnection(_webCacheConnectionString))
			{
				sqlConn.Open();
				sqlConn.Execute(@"EXEC [inventory].[CarTyreSizes Build]", commandTimeout: timeoutSeconds);
			}
		}

        /// <summary>
        /// Deletes live combinations one statement per queued car, then runs the catalogue cleanup
        /// procedure on the same connection. With an empty bag, only the procedure runs.
        /// </summary>
        public void RunTableCleanup()
        {
            using (var sqlConn = new SqlConnection(_navConnectionString))
            {
                sqlConn.Open();
                foreach (var carId in CarsToRemove)
                {
                    sqlConn.Execute(@"DELETE FROM WebCache.inventory.CarItemCombinations WHERE CarId = @carId", new { carId });
                }

                sqlConn.Execute(@"EXEC [Lanmenex].[dbo].[Lds_Catalogue_CleanCatalogueItemCombinations]", commandTimeout: timeoutSeconds);
            }
        }
        #endregion Public Methods
    }
}

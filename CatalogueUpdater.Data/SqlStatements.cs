/*
 * Holds SQL text as constants: read queries whose column aliases match the DTO property names, a
 * merge from the CarItemCombinations_tmp staging table into inventory.CarItemCombinations, and
 * cleanup and rebuild commands. Callers bind @carId, @brand, @modelSerie and @modelType where they
 * appear. MergeTmp expects the tmp table to be filled first and empties it itself.
 */
namespace CatalogueUpdater.Data
{
    internal class SqlStatements
    {
        /// <summary>
        /// Keeps only items with both hide flags at 0 and one of four VareType values; casting
        /// AlternativtVarenr to int makes the whole query fail if a kept row holds non-numeric
        /// text.
        /// </summary>
        internal const string Items = @"
select v.Nummer					        ItemNo
	   , cast(v.AlternativtVarenr 
			  as int)		          ItemId
	   , v.PCDhul					        PcdHul
	   , v.VareType				        VareType
	   , v.Centerhul				      CenterHul
	   , v.BelastningsKategori	  BelastningsKategori
	   , v.CenterhulMin			      CenterHulMin
	   , v.Fælggruppe				      FælgGruppe
	   , v.Fælgstr				        FælgStr
	   , v.ET					          Et
	   , v.Fælgbredde				      FælgBredde
	   , v.PCDAfs1				        PcdAfs1
	   , v.PCDAfs2				        PcdAfs2
	   , cast((case 
		    when v.BM_Intern=1
		    then 1
		    else 0
		    end) as bit)			      BmIntern
	   , v.BelastningMax			    BelastningMax
	   , v.Producent				      Producent
     , v.StatistikGruppe        StatistikGruppe
     , v.BMUdformning					BMUdformning
from EW$Vare v
where v.Skjules = 0
and v.SkjulesInternet = 0
and v.VareType in ('ALUFÆLG','STÅLFÆLG','SPARE','OLIE')
";

    /// <summary>
    /// Requires ALUFÆLGE on both the spec and its model type; the inner join drops specs without a
    /// matching EW$ModelTypeSpec row, and ForbydStål is true only for a flag of exactly 1.
    /// </summary>
    internal const string Cars = @"
select s.Id					          Id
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
	   , s.FælgMax				        FælgMax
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
";
        internal const string RimClamping = "SELECT [Id] [Id], [Type] [Kind], [Gevind] [Thread], [Tillad flad bespænding] [AllowFlatClamping] FROM [EW$Bespænding]";

        /// <summary>
        /// Rows with a BilModelId of 0 or less, or a null or empty VareId, are filtered out before
        /// the cast to int.
        /// </summary>
        internal const string SteelCarJoins = @"
select s.BilModelId				      BilModelId
  	 , cast(s.VareId as int)	  ItemId
from EW$Lds_SteelCar_Join s
where s.BilModelId > 0 
and len(s.VareId) > 0
";
        internal const string ForbiddenListe = @"
select f.BilmodellerspecID		  BilmodellerSpecId
	   , f.VareNr					        ItemNo
from EW$ForbudtListen f
";

        /// <summary>
        /// The target is narrowed to cars present in the tmp table, so the delete branch removes
        /// stale rows only for those cars. For example, if tmp holds car 5 with items 1 and 2 and
        /// the inventory holds car 5 with items 2 and 3, item 1 is inserted, item 3 is deleted, and
        /// item 2 is updated only if IsFloatFixing differs. With xact_abort on, any error rolls
        /// back the merge and the truncate together.
        /// </summary>
        internal const string MergeTmp = @"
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
";

        internal const string TruncateTmp = @"TRUNCATE TABLE [WebCache].[dbo].[CarItemCombinations_tmp]";
        internal const string CleanTable = @"EXEC [Lanmenex].[dbo].[Lds_Catalogue_CleanCatalogueItemCombinations]";
        internal const string RemoveCars = @"DELETE FROM WebCache.inventory.CarItemCombinations WHERE CarId = @carId";

        /// <summary>
        /// Returns ALUFÆLGE spec ids for one brand and model series; CarIdsFromModelType adds a
        /// model type filter.
        /// </summary>
        internal const string CarIdsFromModelSerie = @"
select s.Id 
from EW$BilModellerSpec s 
where s.KatalogType2 = 'ALUFÆLGE' 
and s.BilMærke = @brand
and s.ModelSerie = @modelSerie";

        internal const string CarIdsFromModelType = @"
select s.Id 
from EW$BilModellerSpec s 
where s.KatalogType2 = 'ALUFÆLGE' 
and s.BilMærke = @brand
and s.ModelSerie = @modelSerie
and s.Modeltype = @modelType";

        internal const string UpdateCarInfoSingle = @"EXEC [inventory].[CarInfo Transfer Single] @carId";
        internal const string UpdateTyreSizes = @"EXEC [inventory].[CarTyreSizes Build]";
    }
}

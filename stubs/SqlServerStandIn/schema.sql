-- Stand-in for Microsoft SQL Server: the tables that the catalogue updater's SQL reads and writes.
-- Both databases (Navision and Webcache) live in this one SQLite file.
CREATE TABLE IF NOT EXISTS [EW$BilModellerSpec] (
    Id int, Bilmærke nvarchar(30), Modelserie nvarchar(30), Modeltype nvarchar(30), KatalogType2 nvarchar(30),
    PcdAfs decimal(10,2), PCDHul int, CenterHul decimal(10,2), BelastningsKategori int, Fælggruppe nvarchar(30),
    FælgStørrelse int, FælgStørrelseMax int, ETMin int, ETMax int, FælgMin decimal(10,2), FælgMax decimal(10,2),
    AkseltrykFor decimal(10,2), AkseltrykBag decimal(10,2), StandardET int, StandardET2 int,
    TilbydBredSmal bit, TvingBredSmal bit, PladsInd1 int, PladsUd1 int, PladsInd2 int, PladsUd2 int,
    FælgStørrelseMax2 int, FælgMax2 decimal(10,2), PCDHul2 int, PCDAfstand2 nvarchar(30), Centerhul2 decimal(10,2),
    MaxGevindLængde2 int, PCDafs2 decimal(10,2), ET2 int, ETMin2 int, ETMax2 int, [B_M] int, [B_M str_] int);
CREATE TABLE IF NOT EXISTS [EW$ModelTypeSpec] (
    BilMærke nvarchar(30), ModelSerie nvarchar(30), ModelType nvarchar(30), KatalogType2 nvarchar(30), ForbydStål bit);
CREATE TABLE IF NOT EXISTS [EW$ForbudtListen] (BilmodellerspecID int, VareNr nvarchar(20));
CREATE TABLE IF NOT EXISTS [EW$Vare] (
    Nummer nvarchar(20), AlternativtVarenr nvarchar(20), Skjules bit, SkjulesInternet bit, VareType nvarchar(20),
    PCDhul int, Centerhul decimal(10,2), CenterhulMin decimal(10,2), BelastningsKategori int, Fælggruppe nvarchar(30),
    Fælgstr decimal(10,2), ET int, Fælgbredde decimal(10,2), PCDAfs1 decimal(10,2), PCDAfs2 decimal(10,2),
    BM_Intern bit, BelastningMax decimal(10,2), Producent nvarchar(30), StatistikGruppe int, BMUdformning int);
CREATE TABLE IF NOT EXISTS [EW$Lds_SteelCar_Join] (BilModelId int, VareId nvarchar(20));
CREATE TABLE IF NOT EXISTS [EW$Bespænding] (Id int, Type nvarchar(20), Gevind nvarchar(20), [Tillad flad bespænding] bit);
CREATE TABLE IF NOT EXISTS CarItemCombinations (CarId int, ItemId int, IsFloatFixing bit);
CREATE TABLE IF NOT EXISTS CarItemCombinations_tmp (CarId int, ItemId int, IsFloatFixing bit);
CREATE TABLE IF NOT EXISTS ProcedureCalls (Name nvarchar(128), Arguments nvarchar(4000));

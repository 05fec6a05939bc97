/*
 * Holds one car-item combination whose identity is the pair of car id and item id. The hash is
 * computed once in the constructor so it can serve directly as the dictionary key.
 */
namespace CatalogueUpdater.Business;

using CatalogueUpdater.Data;

public struct CataCacheRow {
    public int CatalogueCombinationCarId;
    public string CatalogueCombinationItemNo;

    public bool FloatFixing;

    public int AltItemId;

    public int StatisticsGroup;

    private readonly int _hashCode;

    /// <summary>
    /// Example: car 10 and item 5 give 3970 ^ 5 = 3975.
    /// </summary>
    public static int GenerateHash(int catalogueCombinationCarId, int altItemId) =>
        (catalogueCombinationCarId * 397) ^ altItemId;

    public CataCacheRow(CarInfoDto car, ItemDto item, bool floatFixing) {
        CatalogueCombinationCarId = car.Id;
        CatalogueCombinationItemNo = item.ItemNo;
        FloatFixing = floatFixing;
        AltItemId = item.ItemId;
        StatisticsGroup = item.StatistikGruppe;
        _hashCode = GenerateHash(CatalogueCombinationCarId, AltItemId);
    }

    /// <summary>
    /// FloatFixing, the item number and StatisticsGroup take no part in equality.
    /// </summary>
    public bool Equals(CataCacheRow other) =>
        CatalogueCombinationCarId == other.CatalogueCombinationCarId && AltItemId == other.AltItemId;

    public override bool Equals(object obj) {
        if (obj is null) {
            return false;
        }

        return obj is CataCacheRow row && Equals(row);
    }

    /// <summary>
    /// A row created without the constructor has hash 0.
    /// </summary>
    public override int GetHashCode() => _hashCode;

    public static bool operator ==(CataCacheRow left, CataCacheRow right) => left.Equals(right);

    public static bool operator !=(CataCacheRow left, CataCacheRow right) => !left.Equals(right);

    public override string ToString() => AltItemId.ToString();
}

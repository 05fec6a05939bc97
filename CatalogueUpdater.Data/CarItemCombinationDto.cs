/*
 * Holds one car-item pairing with its IsFloatFixing flag, matching the three columns that MergeTmp
 * compares, updates and inserts.
 */
namespace CatalogueUpdater.Data
{
    public class CarItemCombinationDto
    {
        public CarItemCombinationDto(int carId, int itemId, bool isFloatFixing)
        {
            this.CarId = carId;
            this.ItemId = itemId;
            this.IsFloatFixing = isFloatFixing;
        }

        public int CarId { get; set; }

        public int ItemId { get; set; }

        public bool IsFloatFixing { get; set; }
    }
}

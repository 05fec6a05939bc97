/*
 * Carries one SteelCarJoins row: a positive BilModelId with its ItemId.
 */
namespace CatalogueUpdater.Data
{
    public class SteelCarJoinDto
    {
        public int BilModelId { get; set; }
        public int ItemId { get; set; }
    }
}

/*
 * Carries one ForbiddenListe row: a BilmodellerSpecId with an ItemNo.
 */
namespace CatalogueUpdater.Data
{
    public class ForbudtListenDto
    {
        public int BilmodellerSpecId { get; set; }
        public string ItemNo { get; set; }
    }
}

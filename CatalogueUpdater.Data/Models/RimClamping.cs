/*
 * Holds one EW$Bespænding row under the English aliases set by the RimClamping query.
 */
namespace CatalogueUpdater.Data.Models
{
    public class RimClamping
    {
        public int Id { get; set; }
        public string Kind { get; set; }
        public string Thread { get; set; }
        public bool AllowFlatClamping { get; set; }
    }
}

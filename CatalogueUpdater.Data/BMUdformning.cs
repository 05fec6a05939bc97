/*
 * Enumerates BMUdformning codes one through seven; zero matches no named member.
 */
namespace CatalogueUpdater.Data
{
    public enum BMUdformning
    {
        FLAD = 1,
        KUGLE = 2,
        KONUS60 = 3,
        KONUS90 = 4,
        KUGLER12 = 5,
        KUGLER13 = 6,
        KUGLER14 = 7,
    }
}

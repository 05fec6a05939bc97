/*
 * Holds one row of the Items query in SqlStatements, with each property named after a column alias
 * there; ItemId comes from AlternativtVarenr, not from Nummer.
 */
namespace CatalogueUpdater.Data
{
    public class ItemDto
    {
        public string ItemNo { get; set; }
        public int ItemId { get; set; }
        public int PcdHul { get; set; }
        public string VareType { get; set; }
        public decimal CenterHul { get; set; }
        public int BelastningsKategori { get; set; }
        public decimal CenterHulMin { get; set; }
        public string FælgGruppe { get; set; }
        public decimal FælgStr { get; set; }
        public int Et { get; set; }
        public decimal FælgBredde { get; set; }
        public decimal PcdAfs1 { get; set; }
        public decimal PcdAfs2 { get; set; }
        public bool BmIntern { get; set; }
        public decimal BelastningMax { get; set; }
        public string Producent { get; set; }
        public int StatistikGruppe { get; set; }
        /// <summary>
        /// An enum property can hold numbers outside 1 to 7, and those match no named member.
        /// </summary>
        public BMUdformning BMUdformning { get; set; }
    }
}

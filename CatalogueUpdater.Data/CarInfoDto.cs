/*
 * Mirrors, name for name, the columns returned by the Cars query in SqlStatements for one car
 * specification, and turns its two integer clamping codes into text. ClampingType and
 * ClampingThread hold the B_M and B_M str_ columns. The two Get methods map these codes through
 * fixed switch tables and do not depend on any other property.
 */
namespace CatalogueUpdater.Data
{
    public class CarInfoDto
    {
        public int Id { get; set; }
        public decimal PcdAfs { get; set; }
        public int PcdHul { get; set; }
        public decimal CenterHul { get; set; }
        public int BelastningsKategori { get; set; }
        public string FælgGruppe { get; set; }
        public int FælgStørrelse { get; set; }
        public int FælgStørrelseMax { get; set; }
        public int EtMin { get; set; }
        public int EtMax { get; set; }
        public decimal FælgMin { get; set; }
        public decimal FælgMax { get; set; }
        public decimal AkselTrykFor { get; set; }
        public decimal AkselTrykBag { get; set; }
        public bool ForbydStål { get; set; }
        public int StandardET { get; set; }
        public int StandardET2 { get; set; }
        public bool TilbydBredSmal { get; set; }
        public bool TvingBredSmal { get; set; }
        public int PladsInd1 { get; set; }
        public int PladsUd1 { get; set; }
        public int PladsInd2 { get; set; }
        public int PladsUd2 { get; set; }
        public int FælgStørrelseMax2 { get; set; }
        public decimal FælgMax2 { get; set; }
        public int PCDHul2 { get; set; }
        public string PCDAfstand2 { get; set; }
        public decimal Centerhul2 { get; set; }
        public int MaxGevindLængde2 { get; set; }
        public decimal PCDafs2 { get; set; }
        public int ET2 { get; set; }
        public int ETMin2 { get; set; }
        public int ETMax2 { get; set; }
        public int ClampingType { get; set; }
        public int ClampingThread { get; set; }

        /// <summary>
        /// Code 0 gives an empty string, 1 and 2 give fixed labels, and any other value gives null,
        /// so an empty result and an unknown code stay distinguishable.
        /// </summary>
        public string GetClampingType()
        {
            switch (this.ClampingType)
            {
                case 0: return string.Empty;
                case 1: return "BOLT";
                case 2: return "MØTRIK";
                default: return null;
            }
        }

        /// <summary>
        /// Covers codes 1 to 12 only, so 0, unlike in GetClampingType, falls to default and returns
        /// null like any unlisted code; for example, 5 returns 14X1.50.
        /// </summary>
        public string GetClampingThread()
        {
            switch (this.ClampingThread)
            {
                case 1: return "12X1.25";
                case 2: return "12X1.50";
                case 3: return "12X1.75";
                case 4: return "14X1.25";
                case 5: return "14X1.50";
                case 6: return "14X2.00";
                case 7: return "1/2\"";
                case 8: return "3/8\"";
                case 9: return "7/16\"";
                case 10: return "9/16\"";
                case 11: return "16X1.50";
                case 12: return "15X1.25";
                default: return null;
            }
        }
    }
}

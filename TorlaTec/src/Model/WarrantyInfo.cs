/*
 * Holds warranty and device details as a flat set of settable string properties with no
 * constructor logic, validation or behaviour, so code that fills or reads it must do its own
 * parsing.
 */
namespace TorlaTec.Model
{
    public class WarrantyInfo
    {


        public string ProdImageUrl { get; set; }
        public string PartDescr { get; set; }
        public string SerialId { get; set; }
        public string ApImeiNum { get; set; }
        /// <summary>
        /// Dates such as this one, and counts such as DaysRemInCov, are kept as raw strings, so
        /// callers must parse them and handle empty or malformed text themselves.
        /// </summary>
        public string PurchaseDate { get; set; }
        public string LastUnbrickDt { get; set; }
        public string ProdVersion { get; set; }
        public string SellType { get; set; }
        public string ActivationStatus { get; set; }
        /// <summary>
        /// Coverage flags like this are strings, not booleans, so the code that fills this object
        /// decides their text values.
        /// </summary>
        public string HwHasCoverage { get; set; }
        public string PurchCountry { get; set; }
        public string Carrier { get; set; }
        public string PhCoverageValue { get; set; }
        public string PhEndDate { get; set; }
        public string PhHasCoverage { get; set; }
        public string CovEndDate { get; set; }
        public string DaysRemInCov { get; set; }
        public string AppleProtected { get; set; }
        public string PurchaseDateCheck { get; set; }
        public string MadeArea { get; set; }
        public string StartDate { get; set; }
        public string EndDate { get; set; }
        public string Color { get; set; }
        public string Size { get; set; }

    }
}

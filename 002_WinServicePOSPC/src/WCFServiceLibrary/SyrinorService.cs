using CommonCode.POS_PC;

namespace WCFServiceLibrary
{
    /// <summary>
    /// One request, as JSON, to the socket listener or as the body of a POST to the web service.
    /// ServiceCode is a Services.eServiceCode number; the other fields are those that operation reads.
    /// </summary>
    public class SyrinorService
    {
        public string ServiceCode { get; set; }
        public string PcID { get; set; }
        public string Amount { get; set; }
        public string PayerId { get; set; }
        public string AccountID { get; set; }
        public string TotalAmount { get; set; }
        public string PrintDetail { get; set; }
        public string BillID { get; set; }
        public string PayID { get; set; }
        public string CardType { get; set; }
        public string QRCode { get; set; }
        public string MerchantMsg { get; set; }
        public string MerchantadditionalData { get; set; }
        public Transaction.MultiPaymentReqDataSet[] RequestList { get; set; }
    }
}

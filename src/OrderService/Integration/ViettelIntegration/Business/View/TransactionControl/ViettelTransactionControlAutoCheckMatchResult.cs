/// <summary>
/// Holds one flag per transaction field, each telling whether that field matched in an automatic
/// check.
/// </summary>
public class ViettelTransactionControlAutoCheckMatchResult
{
    public bool TransactionIdMatch { get; set; }
    public bool MerchantCodeMatch { get; set; }
    public bool CustomerIdMatch { get; set; }
    public bool OrderNumberMatch { get; set; }
    public bool AmountMatch { get; set; }
    public bool SubmittedTimeMatch { get; set; }
    public bool StatusEnumObjMatch { get; set; }
}

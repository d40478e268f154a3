using GALREVAN.OrderService.Entities;

namespace GALREVAN.OrderService.Business
{
    public static class TransactionControlHelper
    {
        /// <summary>
        /// The file of a period in a folder of the web root: rootPath/folder/{period.Id}.{extension}.
        /// </summary>
        public static string GetTransactionControlPeriodFilePath(string rootPath, string folder, TransactionControlPeriodEntity period, string extension)
        {
            return Path.Combine(rootPath, folder, $"{period.Id}.{extension}");
        }

        public static void WriteTransactionControlResultToFileTxt(string filePath, string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
            File.WriteAllText(filePath, content);
        }
    }

    /// <summary>
    /// An entry of a period's result file, as far as the OrderService reads it.
    /// </summary>
    public class PaymentTransactionControlResponseModel
    {
        public OrderFormPaymentTransactionControlEntity TransactionControl { get; set; } = new();
    }
}

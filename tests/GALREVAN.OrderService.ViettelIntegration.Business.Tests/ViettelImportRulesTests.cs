/*
 * Checks the row and header rules of a statement import through the host. Faulty cells get
 * messages in the checked workbook and keep their rows from being saved. A transaction that
 * belongs to another period is refused, while importing it again into its own period updates it.
 * Statements whose headers differ from the template throw before anything is written. The
 * automatic check compares merchant code, order number and status.
 */
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Entities;
using GALREVAN.OrderService.Entities.Enums;
using Syncfusion.XlsIO;
using Xunit;
using static GALREVAN.OrderService.ViettelIntegration.Business.Tests.ViettelHost;

namespace GALREVAN.OrderService.ViettelIntegration.Business.Tests
{
    public sealed class ViettelImportRulesTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own host, database and
        /// folder.
        /// </summary>
        private readonly ViettelHost _host = new();

        public void Dispose() => _host.Dispose();

        [Fact]
        public async Task Import_MarksEmptyRequiredCellsAndMalformedAmountsAndDates()
        {
            string[] noOrderNumber = PaymentRow("VT01");
            // Index 4 is column F, the order number.
            noOrderNumber[4] = "";

            // The three rows land on rows 12, 13 and 14, and each row's message lands in column Q
            // of that row.
            TransactionControlPeriodEntity period = await _host.Import("", noOrderNumber, PaymentRow("VT02", amount: "12a"), PaymentRow("VT03", date: "2026-12-10 12:00"));

            IWorksheet sheet = Open(File.ReadAllBytes(_host.PeriodFile(period.Id, "xls")));
            Assert.Equal("Mã đơn hàng không được phép bỏ trống ;", sheet.Range["Q12"].Value);
            Assert.Equal("Số tiền thanh toán không đúng định dạng ;", sheet.Range["Q13"].Value);
            Assert.Equal("Ngày GD không đúng định dạng, vui lòng cung cấp đúng định dạng dd/MM/yyyy HH:mm:ss ;", sheet.Range["Q14"].Value);
            // With every row invalid, the invalid count below the data reads 3 and no control is
            // saved.
            Assert.Equal("Giao dịch không hợp lệ: 3", sheet.Range["B20"].Value);
            Assert.Empty(await _host.Controls());
        }

        [Fact]
        public async Task Import_RefusesATransactionOfAnotherPeriod_AndUpdatesOneImportedAgainIntoItsOwn()
        {
            TransactionControlPeriodEntity first = await _host.Import("", PaymentRow("VT01"));

            // No payments exist here, so these rows are checked without any payment to match.
            TransactionControlPeriodEntity second = await _host.Import("", PaymentRow("VT01"));
            // Importing the same transaction again into its own period, with another amount,
            // updates its control instead of refusing it.
            await _host.ImportInto(first, "", PaymentRow("VT01", amount: "300000"));

            Assert.Equal("Mã GD đã tồn tại trong hệ thống, vui lòng kiểm tra lại ;", Open(File.ReadAllBytes(_host.PeriodFile(second.Id, "xls"))).Range["Q12"].Value);
            Assert.Empty(_host.Result(second.Id));
            OrderFormPaymentTransactionControlEntity control = Assert.Single(await _host.Controls());
            // One control remains, still in the first period and carrying the new amount.
            Assert.Equal((first.Id, 300000m), (control.PeriodId, control.Amount));
        }

        [Fact]
        public async Task Import_RefusesAStatementWhoseHeadersDifferFromTheTemplate()
        {
            string renamedHeader = _host.Statement("", PaymentRow("VT01"));
            IWorkbook workbook = OpenWorkbook(File.ReadAllBytes(renamedHeader));
            // H11 is the header above column H, where the transaction id column sits.
            workbook.Worksheets[0].Range["H11"].Text = "Mã giao dịch";
            using (FileStream output = File.Create(renamedHeader))
            {
                workbook.SaveAs(output);
            }
            TransactionControlPeriodEntity period = new() { Id = Guid.NewGuid() };

            // The second case is a thuho statement imported with the empty type, so its headers
            // are compared with the base template.
            foreach (string statement in new[] { renamedHeader, _host.Statement("thuho", ThuHoRow("TH01", "KH01")) })
            {
                await Assert.ThrowsAsync<InvalidDataException>(() => _host.Run<ITransactionControlImportExport>(x => x.HandleValidateExcel(ViettelHost.ApplicationId, period, statement, "", new())));
            }

            // No ImportFile folder means the checked workbook was never saved.
            Assert.False(Directory.Exists(Path.Combine(_host.WebRoot, "ImportFile")));
            // The period passed in was never saved either.
            Assert.Null(await _host.Run<ITransactionControlPeriodRepository, TransactionControlPeriodEntity?>(x => x.FindAsync(ViettelHost.ApplicationId, period.Id)));
        }

        [Fact]
        public async Task AutoCheck_ComparesMerchantCodeOrderNumberAndStatusOfAPayment()
        {
            // SystemNoted is past Success in the status order, and this payment is still expected
            // to match on every field.
            BaseOrderFormPaymentEntity systemNoted = Payment("VT03", 100000);
            systemNoted.StatusEnumObj = PaymentStatusEnum.SystemNoted;
            string[] notSucceeded = PaymentRow("VT04");
            // Index 13 is column O, the status cell.
            notSucceeded[13] = "Thất bại";
            // VT01 has no MerchantCode metadata and VT02 has a different order number, so each
            // should fail exactly one comparison.
            await _host.AddPayments(Payment("VT01", 100000, merchantCode: null), Payment("VT02", 100000, orderNumber: "DH99"), systemNoted, Payment("VT04", 100000));

            TransactionControlPeriodEntity period = await _host.Import("", PaymentRow("VT01"), PaymentRow("VT02"), PaymentRow("VT03"), notSucceeded);

            List<ViettelTransactionControlResponseModel> result = _host.Result(period.Id);
            // The result carries the provider's configured merchant code even though the payment
            // has none, and the merchant code comparison fails.
            Assert.Equal(("VTP002", false), (result[0].MerchantCode, result[0].AutoCheckMatchResult!.MerchantCodeMatch));
            Assert.False(result[1].AutoCheckMatchResult!.OrderNumberMatch);
            Assert.True(result[2].AutoCheckMatchAll);
            Assert.False(result[3].AutoCheckMatchResult!.StatusEnumObjMatch);
            // Only the SystemNoted payment matches on every field; the others each fail one.
            Assert.All(result, x => Assert.Equal(x.AutoCheckMatchAll, x.PaymentId == systemNoted.PaymentId));
        }
    }
}

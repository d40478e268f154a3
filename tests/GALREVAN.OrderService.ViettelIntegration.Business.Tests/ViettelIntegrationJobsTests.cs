/*
 * Runs the registered services end to end: resolving them, importing both statement kinds,
 * exporting a period, refreshing its result and deleting periods. Each test builds statements from
 * the shipped templates, imports them into a new period, then checks the checked workbook, the
 * result text file, the exported workbook or the stored controls.
 */
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.DB;
using GALREVAN.OrderService.Entities;
using GALREVAN.OrderService.Entities.Enums;
using Microsoft.EntityFrameworkCore;
using Syncfusion.XlsIO;
using Xunit;
using static GALREVAN.OrderService.ViettelIntegration.Business.Tests.ViettelHost;

namespace GALREVAN.OrderService.ViettelIntegration.Business.Tests
{
    public sealed class ViettelIntegrationJobsTests : IDisposable
    {
        private readonly ViettelHost _host = new();

        public void Dispose() => _host.Dispose();

        [Fact]
        public async Task Register_ResolvesTheViettelExcelServiceAndPeriodRepository()
        {
            // The interfaces must resolve to the provider's implementations as registered by the
            // example host.
            Assert.IsType<ViettelTransactionControlImportExportExcelService>(await _host.Run<ITransactionControlImportExport, object>(x => Task.FromResult<object>(x)));
            Assert.IsType<ViettelTransactionControlPeriodRepository>(await _host.Run<ITransactionControlPeriodRepository, object>(x => Task.FromResult<object>(x)));
        }

        [Fact]
        public async Task ImportPayment_MarksFaultsMatchesPaymentsAndSavesValidControls()
        {
            await _host.AddPayments(Payment("VT01", 100000), Payment("VT02", 250000));

            // The third row has an empty transaction id and lands on row 14.
            TransactionControlPeriodEntity period = await _host.Import("", PaymentRow("VT01"), PaymentRow("VT02"), PaymentRow(""));

            IWorksheet sheet = Open(File.ReadAllBytes(_host.PeriodFile(period.Id, "xls")));
            Assert.Equal("Mã GD Viettel không được phép bỏ trống ;", sheet.Range["Q14"].Value);
            // Row 19 gives the valid count and row 20 the invalid count.
            Assert.Equal("Giao dịch hợp lệ: 2", sheet.Range["B19"].Value);
            Assert.Equal("Giao dịch không hợp lệ: 1", sheet.Range["B20"].Value);
            List<ViettelTransactionControlResponseModel> result = _host.Result(period.Id);
            Assert.True(result[0].AutoCheckMatchAll);
            Assert.False(result[1].AutoCheckMatchAll);
            // VT02's payment is 250000 while its row says 100000, so only the amount comparison
            // fails.
            Assert.False(result[1].AutoCheckMatchResult!.AmountMatch);
            // Only the two valid rows are stored, in transaction id order.
            Assert.Equal(new[] { "VT01", "VT02" }, (await _host.Controls()).Where(x => x.PeriodId == period.Id).Select(x => x.TransactionId));
        }

        [Fact]
        public async Task ImportThuHo_ChecksItsOwnColumnsAndTakesTheProvidersMerchantCode()
        {
            // TH02's payment has customer KH09 while its row says KH02; TH03's row has no customer
            // id at all.
            await _host.AddPayments(Payment("TH01", 100000, merchantCode: null, customerId: "KH01"), Payment("TH02", 100000, merchantCode: null, customerId: "KH09"));

            TransactionControlPeriodEntity period = await _host.Import("thuho", ThuHoRow("TH01", "KH01"), ThuHoRow("TH02", "KH02"), ThuHoRow("TH03", ""));

            IWorksheet sheet = Open(File.ReadAllBytes(_host.PeriodFile(period.Id, "xls")));
            // In a thuho statement the row message lands in column O.
            Assert.Equal("Mã thanh toán không được phép bỏ trống ;", sheet.Range["O14"].Value);
            Assert.Equal("Giao dịch hợp lệ: 2", sheet.Range["B19"].Value);
            List<ViettelTransactionControlResponseModel> result = _host.Result(period.Id);
            Assert.True(result[0].AutoCheckMatchAll);
            // The merchant code comes from the provider configuration, because the payments carry
            // none.
            Assert.Equal("VTP002", result[0].MerchantCode);
            Assert.False(result[1].AutoCheckMatchResult!.CustomerIdMatch);
            Assert.Equal(2, (await _host.Controls()).Count(x => x.PeriodId == period.Id));
        }

        [Fact]
        public async Task Export_FillsTheTemplateWithTwoRowsPerTransaction()
        {
            await _host.AddPayments(Payment("VT01", 100000), Payment("VT02", 250000));
            string[] unreadableOriginalAmount = PaymentRow("VT02");
            // Index 7 is column I; this amount cannot be read as a number, yet the row is still
            // expected to count as valid.
            unreadableOriginalAmount[7] = "250.000 đ";
            TransactionControlPeriodEntity period = await _host.Import("", PaymentRow("VT01"), unreadableOriginalAmount);

            IWorksheet sheet = Open(await _host.Run<ITransactionControlImportExport, byte[]>(x => x.HandleExportExcel(ViettelHost.ApplicationId, period.Id, "")));

            Assert.Equal("Kỳ đối soát: Kỳ 12/2026", sheet.Range["C5"].Value);
            Assert.Equal("Từ ngày 01-12-2026 đến ngày 31-12-2026", sheet.Range["C6"].Value);
            // Each transaction takes two rows: a reconciliation row (12) and the matching payment
            // row (13), then the next transaction at rows 14 and 15.
            Assert.Equal(new[] { "1", "Thông tin đối soát", "VT01", "Khớp thanh toán" }, new[] { "B12", "C12", "I12", "Q12" }.Select(x => sheet.Range[x].Value));
            Assert.Equal(new[] { "Thông tin thanh toán", "VT01", "250000" }, new[] { "C13", "I13", "K15" }.Select(x => sheet.Range[x].Value));
            // The unreadable amount appears as 0 in the reconciliation row, and the transaction is
            // labelled as a mismatch.
            Assert.Equal(new[] { "2", "0", "Lệch thanh toán" }, new[] { "B14", "J14", "Q14" }.Select(x => sheet.Range[x].Value));
            await Assert.ThrowsAsync<KeyNotFoundException>(() => _host.Run<ITransactionControlImportExport>(x => x.HandleExportExcel(ViettelHost.ApplicationId, Guid.NewGuid(), "")));
            // A period of another application is treated as missing.
            await Assert.ThrowsAsync<KeyNotFoundException>(() => _host.Run<ITransactionControlImportExport>(x => x.HandleExportExcel(Guid.NewGuid(), period.Id, "")));
        }

        [Fact]
        public async Task Refresh_DropsConfirmedControlsAndMatchesChangedPayments()
        {
            await _host.AddPayments(Payment("VT01", 100000), Payment("VT02", 250000));
            TransactionControlPeriodEntity period = await _host.Import("", PaymentRow("VT01"), PaymentRow("VT02"));
            await _host.Run<OrderServiceDbContext>(async x =>
            {
                (await x.PaymentTransactionControls.SingleAsync(c => c.TransactionId == "VT01")).StatusEnumObj = PaymentStatusEnum.Confirmed;
                (await x.OrderPayments.SingleAsync(p => p.TransactionId == "VT02")).Amount = 100000;
                await x.SaveChangesAsync();
            });

            await _host.Run<ITransactionControlImportExport>(x => x.HandleRefreshData(ViettelHost.ApplicationId, period.Id, ""));

            ViettelTransactionControlResponseModel entry = Assert.Single(_host.Result(period.Id));
            Assert.Equal("VT02", entry.TransactionId);
            Assert.True(entry.AutoCheckMatchAll);
        }

        [Fact]
        public async Task Delete_RemovesThePeriodAndItsUnconfirmedControls()
        {
            TransactionControlPeriodEntity period = await _host.Import("", PaymentRow("VT01"), PaymentRow("VT02"), PaymentRow("VT03"));
            await _host.Run<OrderServiceDbContext>(async x =>
            {
                (await x.PaymentTransactionControls.SingleAsync(c => c.TransactionId == "VT02")).StatusEnumObj = PaymentStatusEnum.Confirmed;
                await x.SaveChangesAsync();
            });
            // This read fills the cache, so the null at the end shows that DeleteAsync removed the
            // entry.
            Assert.NotNull(await _host.Run<ITransactionControlPeriodRepository, TransactionControlPeriodEntity?>(x => x.FindAsync(ViettelHost.ApplicationId, period.Id)));

            await _host.Run<ITransactionControlPeriodRepository>(x => x.DeleteAsync(ViettelHost.ApplicationId, new[] { period.Id }, Guid.Empty));

            OrderFormPaymentTransactionControlEntity kept = Assert.Single(await _host.Controls());
            // The confirmed control is kept but detached from the period; the unconfirmed ones are
            // removed.
            Assert.Equal(("VT02", null), (kept.TransactionId, kept.PeriodId));
            // The result file is still there after the delete and holds only the kept control.
            Assert.Equal("VT02", Assert.Single(_host.Result(period.Id)).TransactionControl!.TransactionId);
            Assert.Null(await _host.Run<ITransactionControlPeriodRepository, TransactionControlPeriodEntity?>(x => x.FindAsync(ViettelHost.ApplicationId, period.Id)));
        }

        [Fact]
        public async Task Delete_WithoutResultFile_StillDeletesThePeriodAndItsControls()
        {
            TransactionControlPeriodEntity period = await _host.Import("", PaymentRow("VT01"));
            // Removing the result file checks that deletion does not depend on it.
            File.Delete(_host.PeriodFile(period.Id, "txt"));

            IEnumerable<TransactionControlPeriodEntity> deleted = await _host.Run<ITransactionControlPeriodRepository, IEnumerable<TransactionControlPeriodEntity>>(x => x.DeleteAsync(ViettelHost.ApplicationId, new[] { period.Id }, Guid.Empty));

            Assert.Single(deleted);
            // The only control was unconfirmed, so none remain.
            Assert.Empty(await _host.Controls());
        }
    }
}

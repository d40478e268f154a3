/*
 * Imports Viettel reconciliation spreadsheets, checks each data row, matches the accepted rows
 * against stored payments and fills a comparison workbook with two rows per transaction. The class
 * fills hooks declared by TransactionControlImportExport: header checks (GetListHeaderRow,
 * ValidateHeaderCell), per-row validation (HandleValidateCellExcel), result persistence
 * (HandleWriteTransactionControlResultToFile) and export filling (HandleFillValueExportExcel).
 * Every hook branches on typeTransactionControl. The exact string "thuho" selects a 12-column
 * layout and anything else selects a 14-column layout; both have headers on row 11 and data from
 * row 12. Accepted rows are paired with payments by TransactionId, scored field by field, and
 * serialized as a JSON list. The export step deserializes a string of that same list type and
 * colours each compared cell green or red.
 */
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Framework.Hangfire;
using GALREVAN.Framework.Entities.Metadata.Extensions;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Business.Shared;
using GALREVAN.OrderService.Entities;
using GALREVAN.OrderService.Entities.Enums;
using Microsoft.AspNetCore.Hosting;
using Newtonsoft.Json;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Entities;
using GALREVAN.PaymentService.Business;
using Syncfusion.XlsIO;
using System.Data;
using System.Globalization;

namespace GALREVAN.OrderService.ViettelIntegration.Business
{
    /// <summary>
    /// Provider-specific cell positions, templates and file format on top of
    /// TransactionControlImportExport. The protected overrides below are the hooks the base type
    /// declares, and the constructor sets the base fields those hooks and the base flow read.
    /// </summary>
    public class ViettelTransactionControlImportExportExcelService : TransactionControlImportExport
    {
        /// <summary>
        /// Used only to find WebRootPath when the per-period result file is written.
        /// </summary>
        private readonly IWebHostEnvironment _environment;
        /// <summary>
        /// Looked up during row validation to find an already stored reconciliation record with the
        /// same transaction id.
        /// </summary>
        private readonly IPaymentTransactionControlRepository _paymentTransactionControlRepository;
        /// <summary>
        /// Used only as a fallback source for the merchant code when a payment has no MerchantCode
        /// metadata.
        /// </summary>
        private readonly IPaymentProviderService _paymentProviderService;
        /// <summary>
        /// Header cells B11 to M11, the 12 columns of the thuho layout. ValidateHeaderCell uses
        /// this array when typeTransactionControl is "thuho"; columnHeader, set in the constructor,
        /// holds the 14 cells B11 to O11 for the other layout. Both arrays list cells in the same
        /// order GetListHeaderRow reads template headers, so index i here lines up with
        /// listHeaderTemplateColumns[i].
        /// </summary>
        protected string[] columnHeaderThuHo = new string[] {"B11", "C11", "D11", "E11", "F11", "G11", "H11", "I11", "J11", "K11", "L11", "M11"};

        /// <summary>
        /// Passes the shared repositories and the environment to the base and keeps its own
        /// references. It also keeps the payment provider service, which the base constructor does
        /// not receive.
        /// </summary>
        public ViettelTransactionControlImportExportExcelService(
            ITransactionControlPeriodRepository transactionControlPeriodRepository,
            IOrderPaymentRepository orderPaymentRepository,
            IPaymentTransactionControlRepository paymentTransactionControlRepository,
            IPaymentProviderService paymentProviderService,
            IWebHostEnvironment environment) : base(
                transactionControlPeriodRepository,
                orderPaymentRepository,
                paymentTransactionControlRepository,
                environment)
        {
            _environment = environment;
            _paymentTransactionControlRepository = paymentTransactionControlRepository;
            _paymentProviderService = paymentProviderService;

            // Replaces the base header cell list with the 14-column non-thuho layout, B11 through
            // O11.
            columnHeader = new string[] { "B11", "C11", "D11", "E11", "F11", "G11", "H11", "I11", "J11", "K11", "L11", "M11", "N11", "O11" };
            // Base-class fields naming the import template and the reconciliation export template
            // for this provider.
            templateFileName = "Template_import_thong_tin_giao_dich_viettel";
            templateExportFileName = "3.Template_doi_soat_giao_dich_viettel";
            // Workbooks use the legacy Excel 97-2003 binary format, and the format string is set
            // to xls to agree with it.
            _excelVersion = Syncfusion.XlsIO.ExcelVersion.Excel97to2003;
            _excelFormat = "xls";

            // _offsetRowsData is a base-class setting. This class never reads it; only the base
            // consumes the value 7.
            _offsetRowsData = 7;
        }

        /// <summary>
        /// The body only forwards to the base implementation. What the override adds is the
        /// DisableMultipleQueuedItemsFilter attribute from the framework's Hangfire namespace,
        /// placed on this entry point.
        /// </summary>
        [DisableMultipleQueuedItemsFilter]
        public override async Task HandleValidateExcel(Guid applicationId, TransactionControlPeriodEntity transactionControlPeriod, string fileImportPath, string typeTransactionControl, RequestUser actor)
        {
            await base.HandleValidateExcel(applicationId, transactionControlPeriod, fileImportPath, typeTransactionControl, actor);
        }

        /// <summary>
        /// Walks totalRecords data rows from sheet row 12, builds one
        /// OrderFormPaymentTransactionControlEntity per row and returns only the rows that passed.
        /// The sheet is annotated in place: failing cells get a red font, an error column collects
        /// the messages, and two summary lines go below the data. A row triggers a repository
        /// lookup only when its transaction id cell is filled, so the number of lookups equals the
        /// number of rows with an id.
        /// </summary>
        protected override async Task<List<OrderFormPaymentTransactionControlEntity>> HandleValidateCellExcel(Guid applicationId, IWorksheet sheet, int totalRecords, TransactionControlPeriodEntity transactionControlPeriod, string typeTransactionControl)
        {
            // The comparison is exact and case-sensitive, so "ThuHo" or " thuho" fall into the
            // 14-column branch, as do null and empty.
            bool isThuHo = !string.IsNullOrEmpty(typeTransactionControl) && typeTransactionControl == "thuho";
            List<OrderFormPaymentTransactionControlEntity> transactionControlsValid = new();
            for (int i = 0; i < totalRecords; i++)
            {
                // errorMess collects every failure of the row, each message ending in " ;". One
                // row can therefore report several problems at once, because checking continues
                // after the first failure.
                string errorMess = "";
                bool isValid = true;
                // Row 11 holds the headers, so record i sits on row i + 12. For example, i = 0
                // reads row 12 and i = 4 reads row 16.
                int startRowNumber = i + 12;
                // A fresh record per row. PeriodId is set here and set again once the row is
                // accepted.
                OrderFormPaymentTransactionControlEntity newRecord = new()
                {
                    PeriodId = transactionControlPeriod.Id,
                    MetadataContentObjs = new List<MetadataValue>()
                };
                if (isThuHo)
                {
                    // Optional columns like this are stored as read, even when empty, and never
                    // make the row invalid.
                    newRecord.SetMetadataValue("KenhGD", sheet.Range[$"C{startRowNumber}"].Value);

                    IRange cellMaNCCDV = sheet.Range[$"D{startRowNumber}"];
                    // Blank or whitespace-only counts as missing. The cell font turns red so the
                    // returned sheet points at the exact cell that failed.
                    if (string.IsNullOrWhiteSpace(cellMaNCCDV.Value))
                    {
                        errorMess += "Mã NCCDV không được phép bỏ trống ;";
                        isValid = false;
                        cellMaNCCDV.CellStyle.Font.Color = ExcelKnownColors.Red;
                    }
                    else
                    {
                        newRecord.SetMetadataValue("MaNCCDV", cellMaNCCDV.Value);
                    }
                    newRecord.SetMetadataValue("TenNCCDV", sheet.Range[$"E{startRowNumber}"].Value);
                    IRange cellMaGiaoDich = sheet.Range[$"F{startRowNumber}"];
                    if (string.IsNullOrWhiteSpace(cellMaGiaoDich.Value))
                    {
                        errorMess += "Mã giao dịch không được phép bỏ trống ;";
                        isValid = false;
                        cellMaGiaoDich.CellStyle.Font.Color = ExcelKnownColors.Red;
                    }
                    else
                    {
                        // Finds any stored record with this transaction id for the application. A
                        // record in another period is a conflict. A record in the current period,
                        // or with an empty or null PeriodId, counts as the same transaction, so
                        // its Id is copied onto the new record instead of leaving it empty.
                        OrderFormPaymentTransactionControlEntity? transaction = await _paymentTransactionControlRepository.FindByTransactionIdAsync(applicationId, cellMaGiaoDich.Value);
                        if (transaction != null && !(transaction.PeriodId == transactionControlPeriod.Id || transaction.PeriodId == Guid.Empty || transaction.PeriodId is null))
                        {
                            errorMess += "Mã giao dịch đã tồn tại trong hệ thống, vui lòng kiểm tra lại ;";
                            isValid = false;
                            cellMaGiaoDich.CellStyle.Font.Color = ExcelKnownColors.Red;
                        }
                        else if (transaction != null)
                        {
                            newRecord.Id = transaction.Id;
                        }
                        // TransactionId is assigned whether or not the conflict check failed; only
                        // isValid decides whether the record is returned.
                        newRecord.TransactionId = cellMaGiaoDich.Value;
                    }
                    newRecord.SetMetadataValue("MaGdNCCDV", sheet.Range[$"G{startRowNumber}"].Value);
                    IRange cellMaThanhToan = sheet.Range[$"H{startRowNumber}"];
                    if (string.IsNullOrWhiteSpace(cellMaThanhToan.Value))
                    {
                        errorMess += "Mã thanh toán không được phép bỏ trống ;";
                        isValid = false;
                        cellMaThanhToan.CellStyle.Font.Color = ExcelKnownColors.Red;
                    }
                    else
                    {
                        // The payment code column becomes CustomerId. The thuho scoring compares
                        // it with the payment's CustomerId.
                        newRecord.CustomerId = cellMaThanhToan.Value;
                    }
                    IRange cellSoTien = sheet.Range[$"I{startRowNumber}"];
                    if (string.IsNullOrWhiteSpace(cellSoTien.Value))
                    {
                        errorMess += "Số tiền không được phép bỏ trống ;";
                        isValid = false;
                        cellSoTien.CellStyle.Font.Color = ExcelKnownColors.Red;
                    }
                    else
                    {
                        decimal amount = 0;
                        // decimal.TryParse runs under the current culture, so separators follow
                        // the server's culture settings. For example, "1500000" parses to 1500000,
                        // while "abc" is reported as a format error.
                        if (!decimal.TryParse(cellSoTien.Value, out amount))
                        {
                            errorMess += "Số tiền không đúng định dạng ;";
                            isValid = false;
                            cellSoTien.CellStyle.Font.Color = ExcelKnownColors.Red;
                        }
                        else
                        {
                            newRecord.Amount = amount;
                        }
                    }
                    IRange cellNgayGiaoDich = sheet.Range[$"J{startRowNumber}"];
                    if (string.IsNullOrWhiteSpace(cellNgayGiaoDich.Value))
                    {
                        errorMess += "Ngày giao dịch không được phép bỏ trống ;";
                        isValid = false;
                        cellNgayGiaoDich.CellStyle.Font.Color = ExcelKnownColors.Red;
                    }
                    else
                    {
                        DateTime ngayGiaoDich;
                        // Parses the cell's displayed Text, not its Value. A date-typed cell must
                        // therefore display exactly dd/MM/yyyy HH:mm:ss; a display without
                        // seconds, or in any other pattern, fails.
                        if (!DateTime.TryParseExact(cellNgayGiaoDich.Text ?? "", "dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out ngayGiaoDich))
                        {
                            errorMess += "Ngày giao dịch không đúng định dạng, vui lòng cung cấp đúng định dạng dd/MM/yyyy HH:mm:ss ;";
                            isValid = false;
                            cellNgayGiaoDich.CellStyle.Font.Color = ExcelKnownColors.Red;
                        }
                        else
                        {
                            // Turns the local wall-clock time into a UTC-based time by subtracting
                            // the whole-hour part of the local offset read for DateTime.Now. With
                            // a +07:00 offset, 14:30:00 is stored as 07:30:00, and the export
                            // calls ToLocalTime to show it again.
                            TimeSpan utcOffset = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);
                            newRecord.SubmittedTime = ngayGiaoDich.AddHours(-utcOffset.Hours);
                        }
                    }
                    IRange cellNoiDung = sheet.Range[$"K{startRowNumber}"];
                    // The description is optional and copied without any check.
                    newRecord.Description = cellNoiDung.Value;
                    IRange cellTrangThai = sheet.Range[$"L{startRowNumber}"];
                    // The blank check uses Value, but the status comparison uses the lowercased
                    // Text. Only "thành công" in any letter case gives Success; any other
                    // non-empty text gives Ready.
                    if (string.IsNullOrWhiteSpace(cellTrangThai.Value))
                    {
                        errorMess += "Trạng thái không được phép bỏ trống ;";
                        isValid = false;
                        cellTrangThai.CellStyle.Font.Color = ExcelKnownColors.Red;
                    }
                    else if (cellTrangThai.Text.ToLower() == "thành công")
                    {
                        newRecord.StatusEnumObj = PaymentStatusEnum.Success;
                    }
                    else
                    {
                        newRecord.StatusEnumObj = PaymentStatusEnum.Ready;
                    }

                    // Column O receives the joined messages. On a clean row errorMess is empty, so
                    // the cell is cleared; the font is set red either way.
                    IRange cellErrorMess = sheet.Range[$"O{startRowNumber}"];
                    cellErrorMess.Value = errorMess;
                    cellErrorMess.CellStyle.Font.Color = ExcelKnownColors.Red;
                }
                else
                {
                    // Non-thuho layout: C MaNCCDV, D KenhGD, E NguonTienThanhToan, F order number,
                    // G MaHoaDon, H Viettel transaction id, I SoTienGoc, J paid amount, K payer
                    // name, L SoDienThoai, M SoThe, N date, O status, error text in Q. C, F, G, H,
                    // J, N and O are required.
                    IRange cellMaNCCDV = sheet.Range[$"C{startRowNumber}"];
                    if (string.IsNullOrWhiteSpace(cellMaNCCDV.Value))
                    {
                        errorMess += "Mã NCCDV không được phép bỏ trống ;";
                        isValid = false;
                        cellMaNCCDV.CellStyle.Font.Color = ExcelKnownColors.Red;
                    }
                    else
                    {
                        newRecord.SetMetadataValue("MaNCCDV", cellMaNCCDV.Value);
                    }
                    IRange cellKenhGD = sheet.Range[$"D{startRowNumber}"];
                    newRecord.SetMetadataValue("KenhGD", cellKenhGD.Value);
                    IRange cellNguonTien = sheet.Range[$"E{startRowNumber}"];
                    newRecord.SetMetadataValue("NguonTienThanhToan", cellNguonTien.Value);
                    IRange cellMaDonHang = sheet.Range[$"F{startRowNumber}"];
                    if (string.IsNullOrWhiteSpace(cellMaDonHang.Value))
                    {
                        errorMess += "Mã đơn hàng không được phép bỏ trống ;";
                        isValid = false;
                        cellMaDonHang.CellStyle.Font.Color = ExcelKnownColors.Red;
                    }
                    else
                    {
                        newRecord.OrderNumber = cellMaDonHang.Value;
                    }
                    IRange cellMaHoaDon = sheet.Range[$"G{startRowNumber}"];
                    if (string.IsNullOrWhiteSpace(cellMaHoaDon.Value))
                    {
                        errorMess += "Mã hóa đơn không được phép bỏ trống ;";
                        isValid = false;
                        cellMaHoaDon.CellStyle.Font.Color = ExcelKnownColors.Red;
                    }
                    else
                    {
                        newRecord.SetMetadataValue("MaHoaDon", cellMaHoaDon.Value);
                    }
                    IRange cellMaGiaoDich = sheet.Range[$"H{startRowNumber}"];
                    if (string.IsNullOrWhiteSpace(cellMaGiaoDich.Value))
                    {
                        errorMess += "Mã GD Viettel không được phép bỏ trống ;";
                        isValid = false;
                        cellMaGiaoDich.CellStyle.Font.Color = ExcelKnownColors.Red;
                    }
                    else
                    {
                        // Same cross-period conflict rule and Id reuse as the thuho branch,
                        // applied to column H.
                        OrderFormPaymentTransactionControlEntity? transaction = await _paymentTransactionControlRepository.FindByTransactionIdAsync(applicationId, cellMaGiaoDich.Value);
                        if (transaction != null && !(transaction.PeriodId == transactionControlPeriod.Id || transaction.PeriodId == Guid.Empty || transaction.PeriodId is null))
                        {
                            errorMess += "Mã GD đã tồn tại trong hệ thống, vui lòng kiểm tra lại ;";
                            isValid = false;
                            cellMaGiaoDich.CellStyle.Font.Color = ExcelKnownColors.Red;
                        }
                        else if (transaction != null)
                        {
                            newRecord.Id = transaction.Id;
                        }
                        newRecord.TransactionId = cellMaGiaoDich.Value;
                    }
                    IRange cellSoTienGoc = sheet.Range[$"I{startRowNumber}"];
                    // SoTienGoc is kept as raw text without validation. The export later parses it
                    // with Double.TryParse and shows 0 when it is empty or not numeric.
                    newRecord.SetMetadataValue("SoTienGoc", cellSoTienGoc.Value);
                    IRange cellSoTienThanhToan = sheet.Range[$"J{startRowNumber}"];
                    if (string.IsNullOrWhiteSpace(cellSoTienThanhToan.Value))
                    {
                        errorMess += "Số tiền thanh toán không được phép bỏ trống ;";
                        isValid = false;
                        cellSoTienThanhToan.CellStyle.Font.Color = ExcelKnownColors.Red;
                    }
                    else
                    {
                        decimal amount = 0;
                        // Only this paid amount becomes Amount, and it is what both the scoring
                        // and export column K use for the imported side.
                        if (!decimal.TryParse(cellSoTienThanhToan.Value, out amount))
                        {
                            errorMess += "Số tiền thanh toán không đúng định dạng ;";
                            isValid = false;
                            cellSoTienThanhToan.CellStyle.Font.Color = ExcelKnownColors.Red;
                        }
                        else
                        {
                            newRecord.Amount = amount;
                        }
                    }
                    IRange cellTenNguoiThanhToan = sheet.Range[$"K{startRowNumber}"];
                    newRecord.CustomerName = cellTenNguoiThanhToan.Value;
                    IRange cellSoDienThoai = sheet.Range[$"L{startRowNumber}"];
                    newRecord.SetMetadataValue("SoDienThoai", cellSoDienThoai.Value);
                    IRange cellSoThe = sheet.Range[$"M{startRowNumber}"];
                    newRecord.SetMetadataValue("SoThe", cellSoThe.Value);
                    // Same required check, exact date pattern and local-to-UTC hour shift as the
                    // thuho branch, here read from column N.
                    IRange cellNgayGiaoDich = sheet.Range[$"N{startRowNumber}"];
                    if (string.IsNullOrWhiteSpace(cellNgayGiaoDich.Value))
                    {
                        errorMess += "Ngày GD không được phép bỏ trống ;";
                        isValid = false;
                        cellNgayGiaoDich.CellStyle.Font.Color = ExcelKnownColors.Red;
                    }
                    else
                    {
                        DateTime ngayGiaoDich;
                        if (!DateTime.TryParseExact(cellNgayGiaoDich.Text ?? "", "dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out ngayGiaoDich))
                        {
                            errorMess += "Ngày GD không đúng định dạng, vui lòng cung cấp đúng định dạng dd/MM/yyyy HH:mm:ss ;";
                            isValid = false;
                            cellNgayGiaoDich.CellStyle.Font.Color = ExcelKnownColors.Red;
                        }
                        else
                        {
                            TimeSpan utcOffset = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);
                            newRecord.SubmittedTime = ngayGiaoDich.AddHours(-utcOffset.Hours);
                        }
                    }
                    // Status rule as in the thuho branch: case-insensitive "thành công" gives
                    // Success, any other non-empty text gives Ready.
                    IRange cellTrangThai = sheet.Range[$"O{startRowNumber}"];
                    if (string.IsNullOrWhiteSpace(cellTrangThai.Value))
                    {
                        errorMess += "Trạng thái không được phép bỏ trống ;";
                        isValid = false;
                        cellTrangThai.CellStyle.Font.Color = ExcelKnownColors.Red;
                    }
                    else if (cellTrangThai.Text.ToLower() == "thành công")
                    {
                        newRecord.StatusEnumObj = PaymentStatusEnum.Success;
                    }
                    else
                    {
                        newRecord.StatusEnumObj = PaymentStatusEnum.Ready;
                    }

                    // In this layout the error text goes to Q; column P is not touched.
                    IRange cellErrorMess = sheet.Range[$"Q{startRowNumber}"];
                    cellErrorMess.Value = errorMess;
                    cellErrorMess.CellStyle.Font.Color = ExcelKnownColors.Red;
                }

                // Only rows without a failure are returned, stamped with the period Id. Invalid
                // rows exist only as red marks and text on the sheet.
                if (isValid)
                {
                    newRecord.PeriodId = transactionControlPeriod.Id;
                    transactionControlsValid.Add(newRecord);
                }
            }

            // The summary lines sit a few rows below the last data row, which is row totalRecords
            // + 11. For example, with totalRecords = 5 the data fills rows 12 to 16, the valid
            // count goes to B21 and the invalid count (total minus accepted) goes to B22.
            sheet.Range[$"B{totalRecords + 16}"].Value = $"Giao dịch hợp lệ: {transactionControlsValid.Count}";
            sheet.Range[$"B{totalRecords + 16}"].CellStyle.Font.Color = ExcelKnownColors.Green;
            sheet.Range[$"B{totalRecords + 16}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignLeft;

            sheet.Range[$"B{totalRecords + 17}"].Value = $"Giao dịch không hợp lệ: {totalRecords - transactionControlsValid.Count}";
            sheet.Range[$"B{totalRecords + 17}"].CellStyle.Font.Color = ExcelKnownColors.Red;
            sheet.Range[$"B{totalRecords + 17}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignLeft;

            return transactionControlsValid;
        }

        /// <summary>
        /// Pairs each accepted record with a payment that has the same TransactionId and scores
        /// matched pairs. It then writes the whole list as one JSON array into a text file under
        /// WebRootPath/ImportFile named after the period id. Unmatched records are kept in the list
        /// with an unscored result.
        /// </summary>
        protected override async Task HandleWriteTransactionControlResultToFile(Guid periodId, IEnumerable<OrderFormPaymentTransactionControlEntity> transactionControlsValid, IEnumerable<BaseOrderFormPaymentEntity> payments, bool isRefreshData, string typeTransactionControl)
        {
            List<ViettelTransactionControlResponseModel> listViettelTransactionControlResponseModel = new();

            foreach (OrderFormPaymentTransactionControlEntity transactionControlValid in transactionControlsValid)
            {
                // On refresh, records whose status is SystemNoted or higher in the enum's numeric
                // order are skipped, so they are absent from the written file.
                if (isRefreshData && transactionControlValid.StatusEnumObj >= PaymentStatusEnum.SystemNoted)
                {
                    continue;
                }
                // The first payment with an equal TransactionId wins; any further payments sharing
                // that id are ignored.
                BaseOrderFormPaymentEntity? payment = payments.FirstOrDefault(x => x.TransactionId == transactionControlValid.TransactionId);
                if (payment != null)
                {
                    // A record that got no Id during validation (no stored match) takes the id
                    // derived from the payment. A record that reused a stored Id keeps it.
                    if (transactionControlValid.Id == Guid.Empty)
                    {
                        transactionControlValid.Id = payment.GetTransactionControlId();
                    }
                    ViettelTransactionControlResponseModel viettelTransactionControlResponseModel = await ConvertToViettelTransactionControlResponseModel(payment, transactionControlValid, typeTransactionControl);
                    listViettelTransactionControlResponseModel.Add(viettelTransactionControlResponseModel);
                }
                else
                {
                    // Without a payment, the Id is derived from the record itself. The model
                    // carries a new AutoCheckMatchResult that this code never sets, and the export
                    // paints green only where a flag is true.
                    if (transactionControlValid.Id == Guid.Empty)
                    {
                        transactionControlValid.Id = transactionControlValid.GetTransactionControlId();
                    }
                    listViettelTransactionControlResponseModel.Add(new ViettelTransactionControlResponseModel()
                    {
                        TransactionControl = transactionControlValid,
                        AutoCheckMatchResult = new ViettelTransactionControlAutoCheckMatchResult()
                    });
                }
            }

            // The file name comes from periodId, so each period has a single result path. The
            // serialized list is written even when it holds no entries.
            TransactionControlHelper.WriteTransactionControlResultToFileTxt(Path.Combine(_environment.WebRootPath, "ImportFile", $"{periodId}.txt"), JsonConvert.SerializeObject(listViettelTransactionControlResponseModel));
        }

        /// <summary>
        /// Deserializes the result list and writes two rows per transaction into the first
        /// worksheet. The upper row ("Thông tin đối soát") comes from the imported record and the
        /// lower row ("Thông tin thanh toán") from the matched payment. Compared cells are green
        /// when their flag is true and red otherwise, and column Q spans both rows with the overall
        /// verdict.
        /// </summary>
        protected override void HandleFillValueExportExcel(IWorkbook workbook, string fileContent, TransactionControlPeriodEntity period, string typeTransactionControl)
        {
            bool isThuHo = !string.IsNullOrEmpty(typeTransactionControl) && typeTransactionControl == "thuho";
            // If deserialization yields null or an empty list, only the period cells C5 and C6 are
            // filled.
            List<ViettelTransactionControlResponseModel>? listViettelTransactionControlResponseModel = JsonConvert.DeserializeObject<List<ViettelTransactionControlResponseModel>>(fileContent);
            IWorksheet sheet = workbook.Worksheets[0];

            // borderedStyle comes from the base CreateStyleTableRow and is assigned to every cell
            // written below.
            IStyle borderedStyle = CreateStyleTableRow(workbook);
            // Called for its effect on the workbook; no return value is kept here.
            TransactionControlImportExport.CreateStyleFontTimesNewRoman(workbook);
            IRange cellPeriodName = sheet.Range["C5"];
            // Appends the period name to the text the template already holds in C5.
            cellPeriodName.Text += $" {period.Name}";
            IRange cellPeriodDateRange = sheet.Range["C6"];
            // The period range uses dashes (dd-MM-yyyy), unlike the slash pattern used for
            // transaction times.
            cellPeriodDateRange.Text = $"Từ ngày {period.FromDate.ToString("dd-MM-yyyy")} đến ngày {period.ToDate.ToString("dd-MM-yyyy")}";

            if (listViettelTransactionControlResponseModel != null && listViettelTransactionControlResponseModel.Any())
            {
                for (int transactionIndex = 0; transactionIndex < listViettelTransactionControlResponseModel.Count; transactionIndex++)
                {
                    ViettelTransactionControlResponseModel transaction = listViettelTransactionControlResponseModel[transactionIndex];
                    // Cells are addressed as transactionIndex + row, which is 2 * transactionIndex
                    // + 12, and the payment row is one below that. Pairs therefore follow each
                    // other with no gap: index 0 uses rows 12 and 13, index 1 uses 14 and 15,
                    // index 2 uses 16 and 17.
                    int row = transactionIndex + 12;
                    int row2 = row + 1;
                    // The sequence number (index + 1) is written once, and the B cell is merged
                    // across the pair.
                    sheet.Range[$"B{transactionIndex + row}"].Text = (transactionIndex + 1).ToString();
                    sheet.Range[$"B{transactionIndex + row}:B{transactionIndex + row2}"].Merge();
                    sheet.Range[$"B{transactionIndex + row}:B{transactionIndex + row2}"].CellStyle = borderedStyle;
                    sheet.Range[$"B{transactionIndex + row}:B{transactionIndex + row2}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;

                    sheet.Range[$"C{transactionIndex + row}"].Text = "Thông tin đối soát";
                    sheet.Range[$"C{transactionIndex + row}"].CellStyle = borderedStyle;
                    sheet.Range[$"C{transactionIndex + row}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;

                    sheet.Range[$"D{transactionIndex + row}"].Text = transaction?.TransactionControl?.GetMetadataValue("MaNCCDV");
                    sheet.Range[$"D{transactionIndex + row}"].CellStyle = borderedStyle;
                    sheet.Range[$"D{transactionIndex + row}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    // The comparison with true treats a missing result or flag as a mismatch, so
                    // such cells render red.
                    sheet.Range[$"D{transactionIndex + row}"].CellStyle.Font.Color = transaction?.AutoCheckMatchResult?.MerchantCodeMatch == true ? ExcelKnownColors.Green : ExcelKnownColors.Red;

                    sheet.Range[$"E{transactionIndex + row}"].Text = transaction?.TransactionControl?.GetMetadataValue("KenhGD");
                    sheet.Range[$"E{transactionIndex + row}"].CellStyle = borderedStyle;
                    sheet.Range[$"E{transactionIndex + row}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;

                    // The thuho import has no payment-source column, so a fixed label is shown
                    // there instead.
                    sheet.Range[$"F{transactionIndex + row}"].Text = !isThuHo ? transaction?.TransactionControl?.GetMetadataValue("NguonTienThanhToan") : "Viettel Thu Hộ";
                    sheet.Range[$"F{transactionIndex + row}"].CellStyle = borderedStyle;
                    sheet.Range[$"F{transactionIndex + row}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;

                    // For thuho the import has no order number, so the payment's OrderNumber is
                    // shown. The colour still follows OrderNumberMatch, which the thuho scoring
                    // always sets true when a payment was matched.
                    sheet.Range[$"G{transactionIndex + row}"].Text = !isThuHo ? transaction?.TransactionControl?.OrderNumber : transaction?.OrderNumber;
                    sheet.Range[$"G{transactionIndex + row}"].CellStyle = borderedStyle;
                    sheet.Range[$"G{transactionIndex + row}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    sheet.Range[$"G{transactionIndex + row}"].CellStyle.Font.Color = transaction?.AutoCheckMatchResult?.OrderNumberMatch == true ? ExcelKnownColors.Green : ExcelKnownColors.Red;

                    // Non-thuho shows the imported MaHoaDon; thuho again falls back to the
                    // payment's OrderNumber.
                    sheet.Range[$"H{transactionIndex + row}"].Text = !isThuHo ? transaction?.TransactionControl?.GetMetadataValue("MaHoaDon") : transaction?.OrderNumber;
                    sheet.Range[$"H{transactionIndex + row}"].CellStyle = borderedStyle;
                    sheet.Range[$"H{transactionIndex + row}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    sheet.Range[$"H{transactionIndex + row}"].CellStyle.Font.Color = transaction?.AutoCheckMatchResult?.OrderNumberMatch == true ? ExcelKnownColors.Green : ExcelKnownColors.Red;

                    sheet.Range[$"I{transactionIndex + row}"].Text = transaction?.TransactionControl?.TransactionId;
                    sheet.Range[$"I{transactionIndex + row}"].CellStyle = borderedStyle;
                    sheet.Range[$"I{transactionIndex + row}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    sheet.Range[$"I{transactionIndex + row}"].CellStyle.Font.Color = transaction?.AutoCheckMatchResult?.TransactionIdMatch == true ? ExcelKnownColors.Green : ExcelKnownColors.Red;

                    // Column J shows the imported Amount for thuho. Otherwise it shows SoTienGoc
                    // parsed as a double, falling back to 0 when missing or not numeric. The
                    // decimal Amount is converted by a round trip through its string form under
                    // the current culture.
                    sheet.Range[$"J{transactionIndex + row}"].Number = isThuHo ? Double.Parse((transaction?.TransactionControl?.Amount ?? 0).ToString()) : (transaction?.TransactionControl != null && !String.IsNullOrEmpty(transaction.TransactionControl.GetMetadataValue("SoTienGoc")) && Double.TryParse(transaction.TransactionControl.GetMetadataValue("SoTienGoc"), out double soTienGoc) ? soTienGoc : 0);
                    sheet.Range[$"J{transactionIndex + row}"].NumberFormat = "#,##0";
                    sheet.Range[$"J{transactionIndex + row}"].CellStyle = borderedStyle;
                    sheet.Range[$"J{transactionIndex + row}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignRight;

                    // Column K always shows the imported paid Amount, with 0 when there is no
                    // imported record.
                    sheet.Range[$"K{transactionIndex + row}"].Number = Double.Parse((transaction?.TransactionControl?.Amount ?? 0).ToString());
                    sheet.Range[$"K{transactionIndex + row}"].NumberFormat = "#,##0";
                    sheet.Range[$"K{transactionIndex + row}"].CellStyle = borderedStyle;
                    sheet.Range[$"K{transactionIndex + row}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignRight;

                    // For thuho the payment's CustomerName is shown here as well, because that
                    // layout has no payer-name column.
                    sheet.Range[$"L{transactionIndex + row}"].Text = !isThuHo ? transaction?.TransactionControl?.CustomerName : transaction?.CustomerName;
                    sheet.Range[$"L{transactionIndex + row}"].CellStyle = borderedStyle;
                    sheet.Range[$"L{transactionIndex + row}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;

                    sheet.Range[$"M{transactionIndex + row}"].Text = transaction?.TransactionControl?.GetMetadataValue("SoDienThoai");
                    sheet.Range[$"M{transactionIndex + row}"].CellStyle = borderedStyle;
                    sheet.Range[$"M{transactionIndex + row}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;

                    sheet.Range[$"N{transactionIndex + row}"].Text = transaction?.TransactionControl?.GetMetadataValue("SoThe");
                    sheet.Range[$"N{transactionIndex + row}"].CellStyle = borderedStyle;
                    sheet.Range[$"N{transactionIndex + row}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;

                    // ToLocalTime shifts the stored time back to server local time and formats it
                    // in the same pattern the import accepts.
                    sheet.Range[$"O{transactionIndex + row}"].Text = transaction?.TransactionControl?.SubmittedTime.HasValue == true ? transaction.TransactionControl.SubmittedTime.Value.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss") : string.Empty;
                    sheet.Range[$"O{transactionIndex + row}"].CellStyle = borderedStyle;
                    sheet.Range[$"O{transactionIndex + row}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    sheet.Range[$"O{transactionIndex + row}"].CellStyle.Font.Color = transaction?.AutoCheckMatchResult?.SubmittedTimeMatch == true ? ExcelKnownColors.Green : ExcelKnownColors.Red;

                    // Without an imported record, the status cell shows the translation of
                    // PaymentStatusEnum.None.
                    sheet.Range[$"P{transactionIndex + row}"].Text = transaction?.TransactionControl != null ? this.TranslatePaymentStatusToVietnamese(transaction.TransactionControl.StatusEnumObj) : this.TranslatePaymentStatusToVietnamese(PaymentStatusEnum.None);
                    sheet.Range[$"P{transactionIndex + row}"].CellStyle = borderedStyle;
                    sheet.Range[$"P{transactionIndex + row}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    sheet.Range[$"P{transactionIndex + row}"].CellStyle.Font.Color = transaction?.AutoCheckMatchResult?.StatusEnumObjMatch == true ? ExcelKnownColors.Green : ExcelKnownColors.Red;

                    sheet.Range[$"C{transactionIndex + row2}"].Text = "Thông tin thanh toán";
                    sheet.Range[$"C{transactionIndex + row2}"].CellStyle = borderedStyle;
                    sheet.Range[$"C{transactionIndex + row2}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;

                    // The merchant code here is the payment's own MerchantCode metadata, or the
                    // provider's MERCHANT_CODE fallback chosen during scoring.
                    sheet.Range[$"D{transactionIndex + row2}"].Text = transaction.MerchantCode;
                    sheet.Range[$"D{transactionIndex + row2}"].CellStyle = borderedStyle;
                    sheet.Range[$"D{transactionIndex + row2}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    sheet.Range[$"D{transactionIndex + row2}"].CellStyle.Font.Color = transaction?.AutoCheckMatchResult?.MerchantCodeMatch == true ? ExcelKnownColors.Green : ExcelKnownColors.Red;

                    // Channel and payment-source cells are filled only for thuho, repeating the
                    // imported channel and the fixed label; for the other layout they stay empty.
                    sheet.Range[$"E{transactionIndex + row2}"].Text = !isThuHo ? string.Empty : transaction?.TransactionControl?.GetMetadataValue("KenhGD");
                    sheet.Range[$"E{transactionIndex + row2}"].CellStyle = borderedStyle;
                    sheet.Range[$"E{transactionIndex + row2}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;

                    sheet.Range[$"F{transactionIndex + row2}"].Text = !isThuHo ? string.Empty : "Viettel Thu Hộ";
                    sheet.Range[$"F{transactionIndex + row2}"].CellStyle = borderedStyle;
                    sheet.Range[$"F{transactionIndex + row2}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;

                    // Columns G and H of the payment row both show the payment's OrderNumber and
                    // share the OrderNumberMatch colour.
                    sheet.Range[$"G{transactionIndex + row2}"].Text = transaction.OrderNumber;
                    sheet.Range[$"G{transactionIndex + row2}"].CellStyle = borderedStyle;
                    sheet.Range[$"G{transactionIndex + row2}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    sheet.Range[$"G{transactionIndex + row2}"].CellStyle.Font.Color = transaction?.AutoCheckMatchResult?.OrderNumberMatch == true ? ExcelKnownColors.Green : ExcelKnownColors.Red;

                    sheet.Range[$"H{transactionIndex + row2}"].Text = transaction.OrderNumber;
                    sheet.Range[$"H{transactionIndex + row2}"].CellStyle = borderedStyle;
                    sheet.Range[$"H{transactionIndex + row2}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    sheet.Range[$"H{transactionIndex + row2}"].CellStyle.Font.Color = transaction?.AutoCheckMatchResult?.OrderNumberMatch == true ? ExcelKnownColors.Green : ExcelKnownColors.Red;

                    sheet.Range[$"I{transactionIndex + row2}"].Text = transaction?.TransactionId;
                    sheet.Range[$"I{transactionIndex + row2}"].CellStyle = borderedStyle;
                    sheet.Range[$"I{transactionIndex + row2}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    sheet.Range[$"I{transactionIndex + row2}"].CellStyle.Font.Color = transaction?.AutoCheckMatchResult?.TransactionIdMatch == true ? ExcelKnownColors.Green : ExcelKnownColors.Red;

                    // The payment side has no counterpart to SoTienGoc, so J stays blank.
                    sheet.Range[$"J{transactionIndex + row2}"].Text = string.Empty;
                    sheet.Range[$"J{transactionIndex + row2}"].CellStyle = borderedStyle;
                    sheet.Range[$"J{transactionIndex + row2}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;

                    // The payment's Amount, coloured by AmountMatch, sits under the imported
                    // Amount in K.
                    sheet.Range[$"K{transactionIndex + row2}"].Number = Double.Parse((transaction?.Amount ?? 0).ToString());
                    sheet.Range[$"K{transactionIndex + row2}"].NumberFormat = "#,##0";
                    sheet.Range[$"K{transactionIndex + row2}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignRight;
                    sheet.Range[$"K{transactionIndex + row2}"].CellStyle = borderedStyle;
                    sheet.Range[$"K{transactionIndex + row2}"].CellStyle.Font.Color = transaction?.AutoCheckMatchResult?.AmountMatch == true ? ExcelKnownColors.Green : ExcelKnownColors.Red;

                    // For thuho both rows of column L show the payment's CustomerName; for the
                    // other layout the payment row leaves L empty.
                    sheet.Range[$"L{transactionIndex + row2}"].Text = isThuHo ? transaction.CustomerName : string.Empty;
                    sheet.Range[$"L{transactionIndex + row2}"].CellStyle = borderedStyle;
                    sheet.Range[$"L{transactionIndex + row2}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;

                    // The payment side has no phone or card data, so M and N stay blank.
                    sheet.Range[$"M{transactionIndex + row2}"].Text = string.Empty;
                    sheet.Range[$"M{transactionIndex + row2}"].CellStyle = borderedStyle;
                    sheet.Range[$"M{transactionIndex + row2}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;

                    sheet.Range[$"N{transactionIndex + row2}"].Text = string.Empty;
                    sheet.Range[$"N{transactionIndex + row2}"].CellStyle = borderedStyle;
                    sheet.Range[$"N{transactionIndex + row2}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;

                    // The payment's own submission time is converted with ToLocalTime and
                    // formatted with the same pattern as the upper row.
                    sheet.Range[$"O{transactionIndex + row2}"].Text = transaction?.SubmittedTime.HasValue == true ? transaction.SubmittedTime.Value.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss") : string.Empty;
                    sheet.Range[$"O{transactionIndex + row2}"].CellStyle = borderedStyle;
                    sheet.Range[$"O{transactionIndex + row2}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    sheet.Range[$"O{transactionIndex + row2}"].CellStyle.Font.Color = transaction?.AutoCheckMatchResult?.SubmittedTimeMatch == true ? ExcelKnownColors.Green : ExcelKnownColors.Red;

                    // StatusEnumObj is nullable on the model, and an unset payment status leaves
                    // the cell empty.
                    sheet.Range[$"P{transactionIndex + row2}"].Text = transaction?.StatusEnumObj.HasValue == true ? this.TranslatePaymentStatusToVietnamese(transaction.StatusEnumObj.Value) : string.Empty;
                    sheet.Range[$"P{transactionIndex + row2}"].CellStyle = borderedStyle;
                    sheet.Range[$"P{transactionIndex + row2}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    sheet.Range[$"P{transactionIndex + row2}"].CellStyle.Font.Color = transaction?.AutoCheckMatchResult?.StatusEnumObjMatch == true ? ExcelKnownColors.Green : ExcelKnownColors.Red;

                    // Q is merged across both rows. It shows "Khớp thanh toán" only when
                    // AutoCheckMatchAll is true and "Lệch thanh toán" in every other case,
                    // including when no payment was found.
                    sheet.Range[$"Q{transactionIndex + row}:Q{transactionIndex + row2}"].Merge();
                    sheet.Range[$"Q{transactionIndex + row}:Q{transactionIndex + row2}"].Text = transaction?.AutoCheckMatchAll == true ? "Khớp thanh toán" : "Lệch thanh toán";
                    sheet.Range[$"Q{transactionIndex + row}:Q{transactionIndex + row2}"].CellStyle = borderedStyle;
                    sheet.Range[$"Q{transactionIndex + row}:Q{transactionIndex + row2}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    sheet.Range[$"Q{transactionIndex + row}:Q{transactionIndex + row2}"].CellStyle.Font.Color = transaction?.AutoCheckMatchAll == true ? ExcelKnownColors.Green : ExcelKnownColors.Red;

                    // Only the upper row of each pair gets the 31.5-point height; the payment row
                    // keeps the template's height.
                    sheet.SetRowHeight(transactionIndex + row, 31.5);
                }
            }
        }

        /// <summary>
        /// Copies the payment's fields into the response model and fills a missing merchant code
        /// from the payment provider's metadata. It then sets one flag per compared field, and sets
        /// AutoCheckMatchAll when all seven flags agree.
        /// </summary>
        private async Task<ViettelTransactionControlResponseModel> ConvertToViettelTransactionControlResponseModel(BaseOrderFormPaymentEntity payment, OrderFormPaymentTransactionControlEntity transactionControl, string typeTransactionControl)
        {
            bool isThuHo = !string.IsNullOrEmpty(typeTransactionControl) && typeTransactionControl == "thuho";

            ViettelTransactionControlResponseModel res = new()
            {
                PaymentId = payment.PaymentId,
                TransactionId = payment.TransactionId,
                Description = payment.Description,
                MerchantCode = payment.GetMetadataValue("MerchantCode"),
                OrderNumber = payment.GetMetadataValue("OrderNumber"),
                CustomerId = payment.CustomerId,
                CustomerName = payment.CustomerName,
                Amount = payment.Amount,
                SubmittedTime = payment.SubmittedTime,
                StatusEnumObj = payment.StatusEnumObj,
                TransactionControl = transactionControl,

                AutoCheckMatchResult = new ViettelTransactionControlAutoCheckMatchResult()
            };

            // Payments without MerchantCode metadata fall back to the provider found by
            // PaymentMethodId. If no provider is found, MerchantCode keeps the value it already
            // had.
            if (string.IsNullOrEmpty(res.MerchantCode))
            {
                PaymentProviderEntity? provider = await _paymentProviderService.FindAsync(payment.PaymentMethodId);
                if (provider != null)
                {
                    res.MerchantCode = provider.GetMetadataValue("MERCHANT_CODE");
                }
            }

            // The thuho import has no order number and only checks that the merchant column is
            // present, so those two flags are forced true. TransactionId, CustomerId (the imported
            // payment code), Amount, date and status are compared.
            if (isThuHo)
            {
                res.AutoCheckMatchResult.OrderNumberMatch = true;
                res.AutoCheckMatchResult.MerchantCodeMatch = true;
                if (res.TransactionId == res.TransactionControl?.TransactionId)
                {
                    res.AutoCheckMatchResult.TransactionIdMatch = true;
                }
                if (res.CustomerId == res.TransactionControl?.CustomerId)
                {
                    res.AutoCheckMatchResult.CustomerIdMatch = true;
                }
                if (res.Amount == res.TransactionControl?.Amount)
                {
                    res.AutoCheckMatchResult.AmountMatch = true;
                }
                // Times are compared on .Date of the stored values only: two different times on
                // the same calendar day match, while two times on either side of midnight do not.
                if (res.SubmittedTime != null && res.TransactionControl != null && res.TransactionControl.SubmittedTime != null && res.SubmittedTime.Value.Date == res.TransactionControl.SubmittedTime.Value.Date)
                {
                    res.AutoCheckMatchResult.SubmittedTimeMatch = true;
                }
                // A payment already in SystemNoted status counts as a status match, whatever the
                // imported status is.
                if (res.StatusEnumObj == res.TransactionControl?.StatusEnumObj || res.StatusEnumObj == PaymentStatusEnum.SystemNoted)
                {
                    res.AutoCheckMatchResult.StatusEnumObjMatch = true;
                }
            }
            else
            {
                // The non-thuho import has no customer id column, so CustomerIdMatch is forced
                // true. The merchant code is compared with the imported MaNCCDV and the order
                // number with the imported OrderNumber.
                res.AutoCheckMatchResult.CustomerIdMatch = true;
                if (res.TransactionId == res.TransactionControl?.TransactionId)
                {
                    res.AutoCheckMatchResult.TransactionIdMatch = true;
                }
                if (res.MerchantCode == res.TransactionControl?.GetMetadataValue("MaNCCDV"))
                {
                    res.AutoCheckMatchResult.MerchantCodeMatch = true;
                }
                if (res.OrderNumber == res.TransactionControl?.OrderNumber)
                {
                    res.AutoCheckMatchResult.OrderNumberMatch = true;
                }
                // Decimal equality compares values, not scale, so 150000 and 150000.00 count as
                // equal.
                if (res.Amount == res.TransactionControl?.Amount)
                {
                    res.AutoCheckMatchResult.AmountMatch = true;
                }
                if (res.SubmittedTime != null && res.TransactionControl != null && res.TransactionControl.SubmittedTime != null && res.SubmittedTime.Value.Date == res.TransactionControl.SubmittedTime.Value.Date)
                {
                    res.AutoCheckMatchResult.SubmittedTimeMatch = true;
                }
                if (res.StatusEnumObj == res.TransactionControl?.StatusEnumObj || res.StatusEnumObj == PaymentStatusEnum.SystemNoted)
                {
                    res.AutoCheckMatchResult.StatusEnumObjMatch = true;
                }
            }

            // All seven flags must be true; a single false leaves AutoCheckMatchAll unset by this
            // method.
            if (res.AutoCheckMatchResult.TransactionIdMatch
                && res.AutoCheckMatchResult.AmountMatch
                && res.AutoCheckMatchResult.MerchantCodeMatch
                && res.AutoCheckMatchResult.CustomerIdMatch
                && res.AutoCheckMatchResult.OrderNumberMatch
                && res.AutoCheckMatchResult.SubmittedTimeMatch
                && res.AutoCheckMatchResult.StatusEnumObjMatch)
            {
                res.AutoCheckMatchAll = true;
            }

            return res;
        }

        /// <summary>
        /// Opens the template at templateFullPath and reads the header texts of row 11 in column
        /// order. For "thuho" it reads B to M (12 values); otherwise it reads B to O (14 values).
        /// The order matches columnHeaderThuHo and columnHeader, so ValidateHeaderCell can compare
        /// by index.
        /// </summary>
        protected override List<string> GetListHeaderRow(string templateFullPath, string typeTransactionControl)
        {
            List<string> data = new();
            // FileMode.Open throws if the template file does not exist, so a missing template
            // surfaces as an exception here rather than as an empty list.
            using (FileStream fileStream = new(templateFullPath, FileMode.Open))
            {
                fileStream.Position = 0;
                ExcelEngine excelEngine = new ExcelEngine();
                IWorkbook workbook = this.getWorkBook(excelEngine, fileStream);
                IWorksheet worksheet = workbook.Worksheets[0];
                if (typeTransactionControl == "thuho")
                {
                    data.Add(worksheet.Range[$"B11"].Value);
                    data.Add(worksheet.Range[$"C11"].Value);
                    data.Add(worksheet.Range[$"D11"].Value);
                    data.Add(worksheet.Range[$"E11"].Value);
                    data.Add(worksheet.Range[$"F11"].Value);
                    data.Add(worksheet.Range[$"G11"].Value);
                    data.Add(worksheet.Range[$"H11"].Value);
                    data.Add(worksheet.Range[$"I11"].Value);
                    data.Add(worksheet.Range[$"J11"].Value);
                    data.Add(worksheet.Range[$"K11"].Value);
                    data.Add(worksheet.Range[$"L11"].Value);
                    data.Add(worksheet.Range[$"M11"].Value);
                }
                else
                {
                    data.Add(worksheet.Range[$"B11"].Value);
                    data.Add(worksheet.Range[$"C11"].Value);
                    data.Add(worksheet.Range[$"D11"].Value);
                    data.Add(worksheet.Range[$"E11"].Value);
                    data.Add(worksheet.Range[$"F11"].Value);
                    data.Add(worksheet.Range[$"G11"].Value);
                    data.Add(worksheet.Range[$"H11"].Value);
                    data.Add(worksheet.Range[$"I11"].Value);
                    data.Add(worksheet.Range[$"J11"].Value);
                    data.Add(worksheet.Range[$"K11"].Value);
                    data.Add(worksheet.Range[$"L11"].Value);
                    data.Add(worksheet.Range[$"M11"].Value);
                    data.Add(worksheet.Range[$"N11"].Value);
                    data.Add(worksheet.Range[$"O11"].Value);
                }
                // The engine and workbook are released before the using block closes the stream.
                excelEngine.Dispose();
                workbook.Close();


            }
            return data;
        }

        /// <summary>
        /// Returns false when the count of non-blank columns in the uploaded sheet differs from
        /// columnCount. It also returns false when any of the first columnCount - 1 header cells is
        /// empty, or differs from the template header at the same index in exact, case-sensitive
        /// text. For example, with columnCount = 12 for thuho, B11 to L11 are compared with
        /// template headers 0 to 10, and M11 is covered only by the column count.
        /// </summary>
        protected override bool ValidateHeaderCell(IWorksheet sheet, int columnCount, List<string> listHeaderTemplateColumns, string typeTransactionControl)
        {
            string[] columnHeaderSelected = Array.Empty<string>();
            if (typeTransactionControl == "thuho")
            {
                columnHeaderSelected = columnHeaderThuHo;
            }
            else
            {
                columnHeaderSelected = columnHeader;
            }
            // Whole columns are counted, so a stray value in an otherwise unused column changes
            // the count and rejects the file.
            if (columnCount != sheet.Columns.Where(s => !s.IsBlank).Count())
            {
                return false;
            }
            // kiểm tra thead của file
            for (int i = 0; i < columnCount - 1; i++)
            {
                // columnHeaderSelected and listHeaderTemplateColumns are indexed by the same i, so
                // both must list headers in the same column order.
                string headerRow = sheet.Range[columnHeaderSelected[i]].Value;
                if (string.IsNullOrEmpty(headerRow))
                {
                    return false;
                }
                else if (!String.IsNullOrEmpty(headerRow))
                {
                    string headerRowTemp = listHeaderTemplateColumns[i];
                    if (headerRow != headerRowTemp)
                    {
                        return false;
                    }
                }
            }

            return true;
        }
    }
}

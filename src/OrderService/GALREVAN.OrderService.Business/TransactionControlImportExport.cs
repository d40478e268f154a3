/*
 * Turns a provider's statement workbook into the stored reconciliation controls of a period,
 * rebuilds a period's result from stored controls, and exports that result into a template
 * workbook. The base class fixes the order of the steps and leaves the sheet layout, cell checks,
 * result file and export filling to abstract members, which a subclass supplies together with the
 * protected template and format fields. Import checks the headers against a template, runs the
 * cell checks, saves the checked workbook as ImportFile/{periodId}.{format}, matches the valid
 * rows to payments by transaction id, has the subclass write the result, then saves the period and
 * its valid controls. Export reads ImportFile/{periodId}.txt under the web root, so that file must
 * exist by then.
 */
using GALREVAN.Framework.Business;
using GALREVAN.OrderService.Entities;
using GALREVAN.OrderService.Entities.Enums;
using Microsoft.AspNetCore.Hosting;
using Syncfusion.XlsIO;

namespace GALREVAN.OrderService.Business
{
    /// <summary>
    /// Every method takes applicationId, and every repository call below is scoped by it.
    /// </summary>
    public interface ITransactionControlImportExport
    {
        Task HandleValidateExcel(Guid applicationId, TransactionControlPeriodEntity transactionControlPeriod, string fileImportPath, string typeTransactionControl, RequestUser actor);

        Task<byte[]> HandleExportExcel(Guid applicationId, Guid periodId, string typeTransactionControl);

        Task HandleRefreshData(Guid applicationId, Guid periodId, string typeTransactionControl);
    }

    /// <summary>
    /// Import, export and refresh of a provider's transaction statements; the provider's service gives the sheet's layout and checks.
    /// </summary>
    public abstract class TransactionControlImportExport : ITransactionControlImportExport
    {
        private readonly ITransactionControlPeriodRepository _transactionControlPeriodRepository;
        private readonly IOrderPaymentRepository _orderPaymentRepository;
        private readonly IPaymentTransactionControlRepository _paymentTransactionControlRepository;
        private readonly IWebHostEnvironment _environment;
        protected string[] columnHeader = Array.Empty<string>();
        /// <summary>
        /// Base name of the import template under the web root's Templates folder; for the type
        /// "thuho" the suffix _thuho is added.
        /// </summary>
        protected string templateFileName = "";
        /// <summary>
        /// Base name of the template that export fills; unlike import, no type suffix is added to
        /// it.
        /// </summary>
        protected string templateExportFileName = "";
        /// <summary>
        /// Set as the engine's default version before every workbook is opened, in getWorkBook.
        /// </summary>
        protected ExcelVersion _excelVersion;
        /// <summary>
        /// Extension used for both template paths and the saved checked workbook, so it must match
        /// the template files on disk.
        /// </summary>
        protected string _excelFormat = "";
        /// <summary>
        /// Rows of the used range that are not data rows; with a used range of 14 rows and an
        /// offset of 11, totalRecords is 3.
        /// </summary>
        protected int _offsetRowsData;

        protected TransactionControlImportExport(
            ITransactionControlPeriodRepository transactionControlPeriodRepository,
            IOrderPaymentRepository orderPaymentRepository,
            IPaymentTransactionControlRepository paymentTransactionControlRepository,
            IWebHostEnvironment environment)
        {
            _transactionControlPeriodRepository = transactionControlPeriodRepository;
            _orderPaymentRepository = orderPaymentRepository;
            _paymentTransactionControlRepository = paymentTransactionControlRepository;
            _environment = environment;
        }

        public virtual async Task HandleValidateExcel(Guid applicationId, TransactionControlPeriodEntity transactionControlPeriod, string fileImportPath, string typeTransactionControl, RequestUser actor)
        {
            using ExcelEngine excelEngine = new();
            using FileStream fileStream = new(fileImportPath, FileMode.Open, FileAccess.Read);
            IWorkbook workbook = getWorkBook(excelEngine, fileStream);
            IWorksheet sheet = workbook.Worksheets[0];
            // Only the exact value "thuho" selects the _thuho template; any other value, the empty
            // string included, uses the base template.
            string templateName = typeTransactionControl == "thuho" ? $"{templateFileName}_thuho" : templateFileName;
            // The expected headers are read from the template file, so editing the template
            // changes which statements are accepted.
            List<string> headers = GetListHeaderRow(Path.Combine(_environment.WebRootPath, "Templates", $"{templateName}.{_excelFormat}"), typeTransactionControl);
            // The header check runs before anything is written, so a refused statement leaves no
            // checked workbook, no period and no controls.
            if (!ValidateHeaderCell(sheet, headers.Count, headers, typeTransactionControl))
            {
                throw new InvalidDataException("File không đúng định dạng file mẫu, vui lòng kiểm tra lại tiêu đề các cột ;");
            }

            int totalRecords = sheet.UsedRange.Rows.Length - _offsetRowsData;
            // The subclass returns only the rows that pass its checks; whatever it writes into the
            // sheet is kept because the workbook is saved after this call.
            List<OrderFormPaymentTransactionControlEntity> transactionControlsValid = await HandleValidateCellExcel(applicationId, sheet, totalRecords, transactionControlPeriod, typeTransactionControl);

            string checkedFilePath = TransactionControlHelper.GetTransactionControlPeriodFilePath(_environment.WebRootPath, "ImportFile", transactionControlPeriod, _excelFormat);
            Directory.CreateDirectory(Path.GetDirectoryName(checkedFilePath)!);
            // File.Create truncates an existing file, so importing again into the same period
            // replaces its checked workbook.
            using (FileStream checkedFile = File.Create(checkedFilePath))
            {
                workbook.SaveAs(checkedFile);
            }
            workbook.Close();

            // Payments are fetched by the transaction ids of the valid rows only, so rows that
            // failed a check are never matched.
            List<BaseOrderFormPaymentEntity> payments = await _orderPaymentRepository.GetByTransactionIdsAsync(applicationId, transactionControlsValid.Select(x => x.TransactionId!));
            // false marks a first import; HandleRefreshData passes true for the same step.
            await HandleWriteTransactionControlResultToFile(transactionControlPeriod.Id, transactionControlsValid, payments, false, typeTransactionControl);
            // The result file is written before either save, and the period is saved before its
            // controls.
            await _transactionControlPeriodRepository.SaveAsync(applicationId, transactionControlPeriod);
            await _paymentTransactionControlRepository.SaveAsync(applicationId, transactionControlsValid);
        }

        public virtual async Task<byte[]> HandleExportExcel(Guid applicationId, Guid periodId, string typeTransactionControl)
        {
            // FindAsync also filters by application, so a period of another application throws
            // here just like an unknown id.
            TransactionControlPeriodEntity period = await _transactionControlPeriodRepository.FindAsync(applicationId, periodId)
                ?? throw new KeyNotFoundException("Kỳ đối soát không tồn tại ;");
            // The extension is fixed to txt whatever _excelFormat is; a missing file makes
            // ReadAllTextAsync throw.
            string fileContent = await File.ReadAllTextAsync(TransactionControlHelper.GetTransactionControlPeriodFilePath(_environment.WebRootPath, "ImportFile", period, "txt"));

            using ExcelEngine excelEngine = new();
            using FileStream templateStream = new(Path.Combine(_environment.WebRootPath, "Templates", $"{templateExportFileName}.{_excelFormat}"), FileMode.Open, FileAccess.Read);
            // The export starts from the template, and the subclass fills it from the text content
            // rather than from the database.
            IWorkbook workbook = getWorkBook(excelEngine, templateStream);
            HandleFillValueExportExcel(workbook, fileContent, period, typeTransactionControl);
            using MemoryStream output = new();
            // The workbook is saved into memory and returned as bytes, so export writes no file.
            workbook.SaveAs(output);
            workbook.Close();
            return output.ToArray();
        }

        /// <summary>
        /// Refresh rematches the period's stored controls with the current payments and rewrites
        /// the result only; it saves neither the period nor the controls and leaves the checked
        /// workbook as it is.
        /// </summary>
        public virtual async Task HandleRefreshData(Guid applicationId, Guid periodId, string typeTransactionControl)
        {
            List<OrderFormPaymentTransactionControlEntity> transactionControls = await _paymentTransactionControlRepository.GetAllByPeriodAsync(applicationId, periodId);
            List<BaseOrderFormPaymentEntity> payments = await _orderPaymentRepository.GetByTransactionIdsAsync(applicationId, transactionControls.Select(x => x.TransactionId!));
            await HandleWriteTransactionControlResultToFile(periodId, transactionControls, payments, true, typeTransactionControl);
        }

        protected abstract Task<List<OrderFormPaymentTransactionControlEntity>> HandleValidateCellExcel(Guid applicationId, IWorksheet sheet, int totalRecords, TransactionControlPeriodEntity transactionControlPeriod, string typeTransactionControl);

        protected abstract Task HandleWriteTransactionControlResultToFile(Guid periodId, IEnumerable<OrderFormPaymentTransactionControlEntity> transactionControlsValid, IEnumerable<BaseOrderFormPaymentEntity> payments, bool isRefreshData, string typeTransactionControl);

        protected abstract void HandleFillValueExportExcel(IWorkbook workbook, string fileContent, TransactionControlPeriodEntity period, string typeTransactionControl);

        protected abstract List<string> GetListHeaderRow(string templateFullPath, string typeTransactionControl);

        protected abstract bool ValidateHeaderCell(IWorksheet sheet, int columnCount, List<string> listHeaderTemplateColumns, string typeTransactionControl);

        /// <summary>
        /// The default version is set on the engine before Open, so the open uses the subclass's
        /// version.
        /// </summary>
        protected IWorkbook getWorkBook(ExcelEngine excelEngine, Stream stream)
        {
            excelEngine.Excel.DefaultVersion = _excelVersion;
            return excelEngine.Excel.Workbooks.Open(stream);
        }

        protected IStyle CreateStyleTableRow(IWorkbook workbook)
        {
            // Adds a style named TableRowStyle with thin borders to the workbook and returns it
            // for the subclass to apply to rows.
            IStyle style = workbook.Styles.Add("TableRowStyle");
            style.Borders.LineStyle = ExcelLineStyle.Thin;
            return style;
        }

        /// <summary>
        /// Sets the standard font of the whole workbook.
        /// </summary>
        public static void CreateStyleFontTimesNewRoman(IWorkbook workbook)
        {
            workbook.StandardFont = "Times New Roman";
        }

        protected string TranslatePaymentStatusToVietnamese(PaymentStatusEnum status)
        {
            // None and any value not listed get the fallback label.
            return status switch
            {
                PaymentStatusEnum.Ready => "Chờ thanh toán",
                PaymentStatusEnum.Success => "Thành công",
                PaymentStatusEnum.SystemNoted => "Hệ thống đã ghi nhận",
                PaymentStatusEnum.Confirmed => "Đã xác nhận",
                _ => "Không xác định"
            };
        }
    }
}

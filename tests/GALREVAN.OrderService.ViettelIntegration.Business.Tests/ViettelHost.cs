/*
 * Runs the OrderService's services as the example host registers them, over an SQLite in-memory
 * database and a temporary web root seeded with the templates copied from the test output. The
 * helpers build payments and statement rows, write statements from those templates, import them
 * through ITransactionControlImportExport, and read back the checked workbook, the result text
 * file and the stored controls. Each Run resolves its service from a new scope. Dispose shuts down
 * the app, closes the connection that keeps the database alive and deletes the temporary folder.
 */
using GALREVAN.Framework.Business;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.DB;
using GALREVAN.OrderService.Entities;
using GALREVAN.OrderService.Entities.Enums;
using GALREVAN.OrderService.ViettelIntegration.Business;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Syncfusion.XlsIO;
using ViettelIntegrationHost;

namespace GALREVAN.OrderService.ViettelIntegration.Business.Tests
{
    /// <summary>
    /// The services joined as the example host joins them, on SQLite in memory and a temporary web root with the shipped templates.
    /// </summary>
    public sealed class ViettelHost : IDisposable
    {
        /// <summary>
        /// Static, so every host in a test run shares these ids; each host still has its own
        /// database and folder.
        /// </summary>
        public static readonly Guid ApplicationId = Guid.NewGuid();
        /// <summary>
        /// Payments get this provider as their payment method, and the configuration below gives
        /// the same provider its merchant code.
        /// </summary>
        public static readonly Guid ProviderId = Guid.NewGuid();
        private readonly string _root = Directory.CreateTempSubdirectory("viettel").FullName;
        /// <summary>
        /// With Mode=Memory and Cache=Shared, SQLite keeps the database only while a connection is
        /// open; this one stays open between scopes.
        /// </summary>
        private readonly SqliteConnection _keepAlive;
        private readonly WebApplication _app;

        public ViettelHost()
        {
            // A new data source name per host gives each host its own database.
            string connectionString = $"Data Source={Guid.NewGuid()};Mode=Memory;Cache=Shared";
            _keepAlive = new(connectionString);
            _keepAlive.Open();
            Directory.CreateDirectory(Path.Combine(WebRoot, "Templates"));
            // The templates come from wwwroot/Templates under the test output folder, so they must
            // be copied there at build time.
            foreach (string template in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "wwwroot", "Templates")))
            {
                File.Copy(template, Path.Combine(WebRoot, "Templates", Path.GetFileName(template)));
            }

            WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = _root, WebRootPath = WebRoot });
            // The provider list, its id and its MERCHANT_CODE metadata come from this in-memory
            // configuration; tests expect VTP002 to appear in results.
            builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["ConnectionStrings:OrderService"] = connectionString,
                ["PaymentProviders:0:Id"] = ProviderId.ToString(),
                ["PaymentProviders:0:MetadataContentObjs:0:Key"] = "MERCHANT_CODE",
                ["PaymentProviders:0:MetadataContentObjs:0:Value"] = "VTP002"
            });
            builder.Services.AddViettelIntegrationHost(builder.Configuration);
            _app = builder.Build();
            using IServiceScope scope = _app.Services.CreateScope();
            // Creates the schema in the shared in-memory database before any test code runs.
            scope.ServiceProvider.GetRequiredService<OrderServiceDbContext>().Database.EnsureCreated();
        }

        public string WebRoot => Path.Combine(_root, "wwwroot");

        // Each call is one scope, as each command of the example is.
        public async Task<T> Run<TService, T>(Func<TService, Task<T>> action) where TService : notnull
        {
            using IServiceScope scope = _app.Services.CreateScope();
            return await action(scope.ServiceProvider.GetRequiredService<TService>());
        }

        public Task Run<TService>(Func<TService, Task> action) where TService : notnull
        {
            // Wraps the action so it can reuse the generic Run; the true it returns is discarded.
            return Run<TService, bool>(async service =>
            {
                await action(service);
                return true;
            });
        }

        public Task AddPayments(params BaseOrderFormPaymentEntity[] payments)
        {
            return Run<OrderServiceDbContext>(x =>
            {
                // Payments are inserted directly through the context, bypassing any service.
                x.AddRange(payments);
                return x.SaveChangesAsync();
            });
        }

        public static BaseOrderFormPaymentEntity Payment(string transactionId, decimal amount, string? merchantCode = "VTP001", string? orderNumber = null, string? customerId = null)
        {
            BaseOrderFormPaymentEntity payment = new()
            {
                PaymentId = Guid.NewGuid(),
                ApplicationId = ApplicationId,
                PaymentMethodId = ProviderId,
                TransactionId = transactionId,
                CustomerId = customerId,
                Amount = amount,
                SubmittedTime = new DateTime(2026, 12, 10, 12, 0, 0, DateTimeKind.Utc),
                StatusEnumObj = PaymentStatusEnum.Success,
                MetadataContentObjs = new()
            };
            // The default order number is "DH" plus the transaction id, the same value PaymentRow
            // puts in column F, so both match unless one is overridden.
            payment.MetadataContentObjs.Add(new() { Key = "OrderNumber", Value = orderNumber ?? "DH" + transactionId });
            // A null merchantCode leaves out the MerchantCode metadata entirely.
            if (merchantCode != null)
            {
                payment.MetadataContentObjs.Add(new() { Key = "MerchantCode", Value = merchantCode });
            }
            return payment;
        }

        // A row of a payment statement, from column B.
        public static string[] PaymentRow(string transactionId, string amount = "100000", string date = "10/12/2026 12:00:00")
        {
            return new[] { "1", "VTP001", "APP", "Ví Viettel", "DH" + transactionId, "HD01", transactionId, amount, amount, "Nguyễn Văn A", "0987654321", "9704", date, "Thành công" };
        }

        // A row of a thu hộ statement, from column B.
        public static string[] ThuHoRow(string transactionId, string customerId, string amount = "100000")
        {
            // Index 4 (column F) holds the transaction id, 6 (column H) the customer id and 7
            // (column I) the amount.
            return new[] { "1", "APP", "VTP002", "NCC A", transactionId, "NCC01", customerId, amount, "10/12/2026 12:00:00", "Thu hộ", "Thành công", "" };
        }

        // A statement made from the shipped template of its kind.
        public string Statement(string typeTransactionControl, params string[][] rows)
        {
            // The _thuho template is chosen for "thuho", as the import does.
            IWorkbook workbook = OpenWorkbook(File.ReadAllBytes(Path.Combine(WebRoot, "Templates", $"Template_import_thong_tin_giao_dich_viettel{(typeTransactionControl == "thuho" ? "_thuho" : "")}.xls")));
            for (int row = 0; row < rows.Length; row++)
            {
                for (int column = 0; column < rows[row].Length; column++)
                {
                    // Empty strings are skipped so those cells stay blank in the template.
                    if (rows[row][column] != "")
                    {
                        // Data starts at row 12 of the first sheet, one row below the header row
                        // 11; the char arithmetic only covers single-letter columns.
                        workbook.Worksheets[0].Range[$"{(char)('B' + column)}{row + 12}"].Text = rows[row][column];
                    }
                }
            }
            // Each statement is a new file in the host's temporary folder, removed by Dispose.
            string path = Path.Combine(_root, $"{Guid.NewGuid()}.xls");
            using FileStream output = File.Create(path);
            workbook.SaveAs(output);
            return path;
        }

        public Task<TransactionControlPeriodEntity> Import(string typeTransactionControl, params string[][] rows)
        {
            // Every call makes a new period with a new id; the import itself saves it.
            return ImportInto(new() { Id = Guid.NewGuid(), Name = "Kỳ 12/2026", FromDate = new(2026, 12, 1), ToDate = new(2026, 12, 31) }, typeTransactionControl, rows);
        }

        public async Task<TransactionControlPeriodEntity> ImportInto(TransactionControlPeriodEntity period, string typeTransactionControl, params string[][] rows)
        {
            string statement = Statement(typeTransactionControl, rows);
            // A new scope and a new RequestUser are used for each import.
            await Run<ITransactionControlImportExport>(x => x.HandleValidateExcel(ApplicationId, period, statement, typeTransactionControl, new RequestUser()));
            return period;
        }

        /// <summary>
        /// The same ImportFile/{id}.{extension} path the import writes under the web root.
        /// </summary>
        public string PeriodFile(Guid periodId, string extension) => Path.Combine(WebRoot, "ImportFile", $"{periodId}.{extension}");

        public List<ViettelTransactionControlResponseModel> Result(Guid periodId)
        {
            // The result text file is read as a JSON list of result entries.
            return JsonConvert.DeserializeObject<List<ViettelTransactionControlResponseModel>>(File.ReadAllText(PeriodFile(periodId, "txt")))!;
        }

        public Task<List<OrderFormPaymentTransactionControlEntity>> Controls()
        {
            // Ordered by transaction id, so tests can rely on its order.
            return Run<OrderServiceDbContext, List<OrderFormPaymentTransactionControlEntity>>(x => x.PaymentTransactionControls.OrderBy(c => c.TransactionId).ToListAsync());
        }

        public static IWorkbook OpenWorkbook(byte[] content)
        {
            return new ExcelEngine().Excel.Workbooks.Open(new MemoryStream(content));
        }

        public static IWorksheet Open(byte[] content) => OpenWorkbook(content).Worksheets[0];

        public void Dispose()
        {
            // The app is disposed before the keep-alive connection closes; closing that last
            // connection drops the in-memory database.
            _app.DisposeAsync().AsTask().GetAwaiter().GetResult();
            _keepAlive.Dispose();
            Directory.Delete(_root, true);
        }
    }
}

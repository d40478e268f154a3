/*
 * Runs one command against the OrderService database and the Viettel reconciliation module, then
 * returns an exit code. Main builds the host with AddViettelIntegrationHost, opens a scope, makes
 * sure the SQLite schema exists and reads the application id and the acting user from the Example
 * configuration section. The first argument picks the command: payments stores payments from a
 * JSON file, import, export and refresh go through ITransactionControlImportExport, and delete
 * goes through the period repository. It returns 0 on success, 2 for an unknown command or a wrong
 * argument count, and 1 when anything throws.
 */
using System.Globalization;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Cache;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.DB;
using GALREVAN.OrderService.Entities;
using GALREVAN.OrderService.ViettelIntegration.Business;
using GALREVAN.PaymentService.Business;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace ViettelIntegrationHost
{
    /// <summary>
    /// The part of the OrderService web app that the Viettel module needs: its services, its database and one command a run.
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            // The content root is the executable's folder, so appsettings and the web root used
            // for the period files are found there whatever the working directory.
            WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            builder.Services.AddViettelIntegrationHost(builder.Configuration);
            using WebApplication app = builder.Build();
            using IServiceScope scope = app.Services.CreateScope();
            // Scoped services such as the DbContext are resolved from this scope, which lives
            // until Main returns.
            IServiceProvider services = scope.ServiceProvider;
            OrderServiceDbContext dataContext = services.GetRequiredService<OrderServiceDbContext>();
            // EnsureCreated builds the schema from the model only when the database is absent; an
            // existing database is left as it is, even if the model has changed.
            dataContext.Database.EnsureCreated();

            // A missing key gives the default Guid rather than an error.
            Guid applicationId = app.Configuration.GetValue<Guid>("Example:ApplicationId");
            RequestUser actor = new() { Id = app.Configuration.GetValue<Guid>("Example:ActorId") };
            ITransactionControlImportExport importExport = services.GetRequiredService<ITransactionControlImportExport>();
            try
            {
                switch (args.FirstOrDefault())
                {
                    // The when clauses check the argument count, so a known command with the wrong
                    // count falls through to the usage text and exit code 2.
                    case "payments" when args.Length == 2:
                        // A file holding JSON null gives an empty list, so nothing is saved and 0
                        // is reported.
                        List<BaseOrderFormPaymentEntity> payments = JsonConvert.DeserializeObject<List<BaseOrderFormPaymentEntity>>(await File.ReadAllTextAsync(args[1])) ?? new();
                        // The configured application replaces whatever the file holds, since the
                        // repositories read payments by application.
                        payments.ForEach(x => x.ApplicationId = applicationId);
                        // Payments are keyed by PaymentId: two entries with one id in the file, or
                        // an id already stored, throw and end the run with exit code 1 without
                        // saving anything.
                        dataContext.OrderPayments.AddRange(payments);
                        await dataContext.SaveChangesAsync();
                        Console.WriteLine($"Đã lưu {payments.Count} thanh toán");
                        return 0;
                    case "import" when args.Length is 5 or 6:
                        // Arguments are file, period name, from date, to date and an optional
                        // sixth value. The dates must match yyyy-MM-dd exactly or a
                        // FormatException ends the run with 1, and each parses to midnight, so
                        // ToDate is the start of its day. The period gets a new Id on every run,
                        // so importing the same file twice makes two periods.
                        TransactionControlPeriodEntity period = new()
                        {
                            Id = Guid.NewGuid(),
                            Name = args[2],
                            FromDate = DateTime.ParseExact(args[3], "yyyy-MM-dd", CultureInfo.InvariantCulture),
                            ToDate = DateTime.ParseExact(args[4], "yyyy-MM-dd", CultureInfo.InvariantCulture)
                        };
                        await importExport.HandleValidateExcel(applicationId, period, args[1], args.ElementAtOrDefault(5) ?? "", actor);
                        Console.WriteLine($"Kỳ đối soát: {period.Id}");
                        // Both printed paths are derived from period.Id, as
                        // WebRootPath/ImportFile/{Id}.xls and .txt.
                        Console.WriteLine($"File đã kiểm tra: {TransactionControlHelper.GetTransactionControlPeriodFilePath(app.Environment.WebRootPath, "ImportFile", period, "xls")}");
                        Console.WriteLine($"Kết quả đối soát: {TransactionControlHelper.GetTransactionControlPeriodFilePath(app.Environment.WebRootPath, "ImportFile", period, "txt")}");
                        return 0;
                    case "export" when args.Length is 3 or 4:
                        // The export is awaited in full before the file is written, so a failed
                        // export leaves no output file; a malformed period id throws
                        // FormatException and exits with 1.
                        await File.WriteAllBytesAsync(args[2], await importExport.HandleExportExcel(applicationId, Guid.Parse(args[1]), args.ElementAtOrDefault(3) ?? ""));
                        Console.WriteLine($"Đã xuất file đối soát: {args[2]}");
                        return 0;
                    case "refresh" when args.Length is 2 or 3:
                        await importExport.HandleRefreshData(applicationId, Guid.Parse(args[1]), args.ElementAtOrDefault(2) ?? "");
                        Console.WriteLine("Đã làm mới kết quả đối soát");
                        return 0;
                    case "delete" when args.Length == 2:
                        // The repository deletes by application and a one-element id list; the
                        // count printed is of what it returns.
                        IEnumerable<TransactionControlPeriodEntity> deleted = await services.GetRequiredService<ITransactionControlPeriodRepository>().DeleteAsync(applicationId, new[] { Guid.Parse(args[1]) }, actor.Id);
                        Console.WriteLine($"Đã xóa {deleted.Count()} kỳ đối soát");
                        return 0;
                    default:
                        Console.Error.WriteLine("Cách dùng: payments <file.json> | import <file.xls> <tên kỳ> <từ yyyy-MM-dd> <đến yyyy-MM-dd> [thuho] | export <periodId> <out.xls> [thuho] | refresh <periodId> [thuho] | delete <periodId>");
                        return 2;
                }
            }
            catch (Exception ex)
            {
                // Parsing, file, database and module errors all end here, with their message on
                // standard error and exit code 1.
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Joins the OrderService's services and the Viettel module as the OrderService does; the tests join them the same way.
        /// </summary>
        public static IServiceCollection AddViettelIntegrationHost(this IServiceCollection services, IConfiguration configuration)
        {
            // The connection string is read from ConnectionStrings:OrderService.
            services.AddDbContext<OrderServiceDbContext>(options => options.UseSqlite(configuration.GetConnectionString("OrderService")));
            services.AddMemoryCache();
            services.AddSingleton<ICacheService, MemoryCacheService>();
            services.AddScoped<IPaymentTransactionControlRepository, PaymentTransactionControlRepository>();
            services.AddScoped<IOrderPaymentRepository, OrderPaymentRepository>();
            // The provider list is read once, at registration; a missing PaymentProviders section
            // gives an empty list.
            services.AddSingleton<IPaymentProviderService>(new PaymentProviderService(configuration.GetSection("PaymentProviders").Get<List<PaymentProviderEntity>>() ?? new()));
            return services.RegisterOrderServiceViettelIntegrationComponents(configuration);
        }
    }
}

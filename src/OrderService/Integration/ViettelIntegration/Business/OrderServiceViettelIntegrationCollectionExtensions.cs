/*
 * Registers the Viettel implementations of the order service's transaction control import/export
 * and period repository interfaces with dependency injection.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using GALREVAN.OrderService.Business;

namespace GALREVAN.OrderService.ViettelIntegration.Business
{
    public static class OrderServiceViettelIntegrationCollectionExtensions
    {
        /// <summary>
        /// Register business components
        /// </summary>
        public static IServiceCollection RegisterOrderServiceViettelIntegrationComponents(this IServiceCollection services, IConfiguration configuration)
        {
            // Scoped lifetime gives one instance per DI scope, shared by everything resolved
            // within it.
            services.AddScoped<ITransactionControlImportExport, ViettelTransactionControlImportExportExcelService>();
            services.AddScoped<ITransactionControlPeriodRepository, ViettelTransactionControlPeriodRepository>();
            return services;
        }
    }
}

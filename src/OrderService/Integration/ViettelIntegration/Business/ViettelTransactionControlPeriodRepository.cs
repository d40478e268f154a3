/*
 * Deletes transaction control periods for an application, then cleans up each removed period's
 * payment transaction controls and its stored text file. The periods are removed through the EF
 * context first, and each period's cache entry is invalidated afterwards. Per-period cleanup keeps
 * confirmed controls but unlinks them from the period, deletes the unconfirmed ones, and drops
 * those from the period's JSON file.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.DB;
using GALREVAN.OrderService.Entities;
using GALREVAN.OrderService.Entities.Enums;
using GALREVAN.Framework.Cache;

namespace GALREVAN.OrderService.ViettelIntegration.Business;

public class ViettelTransactionControlPeriodRepository : DapperTransactionControlPeriodRepository, ITransactionControlPeriodRepository
{
    private readonly IPaymentTransactionControlRepository _paymentTransactionControlRepository;
    private readonly OrderServiceDbContext _dataContext;
    private readonly IWebHostEnvironment _environment;
    public ViettelTransactionControlPeriodRepository(OrderServiceDbContext dataContext, IPaymentTransactionControlRepository paymentTransactionControlRepository, IWebHostEnvironment environment, ICacheService cacheService) : base(dataContext, paymentTransactionControlRepository, cacheService)
    {
        _dataContext = dataContext;
        _paymentTransactionControlRepository = paymentTransactionControlRepository;
        _environment = environment;
    }

    /// <summary>
    /// Ids that do not belong to applicationId are skipped; the returned list holds only the
    /// periods actually removed.
    /// </summary>
    public override async Task<IEnumerable<TransactionControlPeriodEntity>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids, Guid actorId)
    {
        var res = await _dataContext.TransactionControlPeriods.Where(x => x.ApplicationId == applicationId && ids.Contains(x.Id)).ToListAsync();
        _dataContext.TransactionControlPeriods.RemoveRange(res);
        await _dataContext.SaveChangesAsync();
        foreach(var entity in res)
        {
            InvalidCache(entity.Id);
            // An exception during one period's cleanup is swallowed, so the loop still handles the
            // remaining periods and the database removal stays in place.
            try
            {
                await DeleteTransactionControlNotConfirmedFileTxt(applicationId, entity, actorId);
            }
            catch
            {
                //ignored
            }
        }
        return res;
    }

    private async Task DeleteTransactionControlNotConfirmedFileTxt(Guid applicationId, TransactionControlPeriodEntity period, Guid actorId)
    {
        var transactionControls = await _paymentTransactionControlRepository.GetAllByPeriodAsync(applicationId, period.Id);
        // Statuses ordered below Confirmed count as unconfirmed; statuses ordered above Confirmed
        // are neither deleted nor unlinked.
        var existIdsTransactionControlNotConfirmed = transactionControls.Where(x => x.StatusEnumObj < PaymentStatusEnum.Confirmed).Select(x => x.Id);
        var confirmedTransactionControls = transactionControls.Where(x => x.StatusEnumObj == PaymentStatusEnum.Confirmed);
        foreach (var entity in confirmedTransactionControls)
        {
            // Clearing PeriodId keeps confirmed rows but detaches them from the period being
            // deleted.
            entity.PeriodId = null;
        }

        await _paymentTransactionControlRepository.SaveAsync(applicationId, confirmedTransactionControls);
        await _paymentTransactionControlRepository.DeleteAsync(applicationId, existIdsTransactionControlNotConfirmed, actorId);

        var filePath = TransactionControlHelper.GetTransactionControlPeriodFilePath(_environment.WebRootPath, "ImportFile", period, "txt");
        var fileContent = await File.ReadAllTextAsync(filePath);
        var exceptionDatas = JsonConvert.DeserializeObject<List<PaymentTransactionControlResponseModel>>(fileContent);

        // ToList copies the matches so that removing them from exceptionDatas does not change the
        // sequence being iterated.
        foreach (var deleteItem in exceptionDatas.Where(x => existIdsTransactionControlNotConfirmed.Contains(x.TransactionControl.Id)).ToList())
        {
            exceptionDatas.Remove(deleteItem);
        }

        // The file is overwritten with only the entries whose controls were not deleted.
        await File.WriteAllTextAsync(filePath, JsonConvert.SerializeObject(exceptionDatas));
    }
}

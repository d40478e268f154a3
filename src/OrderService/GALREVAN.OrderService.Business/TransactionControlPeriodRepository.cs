/*
 * Stores reconciliation periods through the EF Core context and keeps a per-id cache in front of
 * reads. A read checks the cache first and refills it from the database on a miss; a save or
 * delete removes the entry, so the next read goes to the database. Deleting periods also has the
 * payment control repository delete each deleted period's controls, after the periods themselves
 * are gone.
 */
using GALREVAN.Framework.Cache;
using GALREVAN.OrderService.DB;
using GALREVAN.OrderService.Entities;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.OrderService.Business
{
    public interface ITransactionControlPeriodRepository
    {
        Task<TransactionControlPeriodEntity?> FindAsync(Guid applicationId, Guid id);

        Task<TransactionControlPeriodEntity> SaveAsync(Guid applicationId, TransactionControlPeriodEntity entity);

        Task<IEnumerable<TransactionControlPeriodEntity>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids, Guid actorId);
    }

    public class DapperTransactionControlPeriodRepository : ITransactionControlPeriodRepository
    {
        private readonly OrderServiceDbContext _dataContext;
        private readonly IPaymentTransactionControlRepository _paymentTransactionControlRepository;
        private readonly ICacheService _cacheService;

        public DapperTransactionControlPeriodRepository(OrderServiceDbContext dataContext, IPaymentTransactionControlRepository paymentTransactionControlRepository, ICacheService cacheService)
        {
            _dataContext = dataContext;
            _paymentTransactionControlRepository = paymentTransactionControlRepository;
            _cacheService = cacheService;
        }

        public virtual async Task<TransactionControlPeriodEntity?> FindAsync(Guid applicationId, Guid id)
        {
            // The cache key holds only the id, so an entry cached for another application counts
            // as a miss and is reloaded with the application filter.
            TransactionControlPeriodEntity? entity = _cacheService.Get<TransactionControlPeriodEntity>(CacheKey(id));
            if (entity == null || entity.ApplicationId != applicationId)
            {
                // AsNoTracking keeps the returned and cached entity detached from this context.
                entity = await _dataContext.TransactionControlPeriods.AsNoTracking().FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Id == id);
                // Only found periods are cached, so every lookup of a missing id queries the
                // database.
                if (entity != null)
                {
                    _cacheService.Set(CacheKey(id), entity);
                }
            }
            return entity;
        }

        public virtual async Task<TransactionControlPeriodEntity> SaveAsync(Guid applicationId, TransactionControlPeriodEntity entity)
        {
            // The application passed in overwrites whatever the entity held.
            entity.ApplicationId = applicationId;
            // Existence is checked by Id alone, which decides between Update (all properties
            // written) and Add.
            if (await _dataContext.TransactionControlPeriods.AnyAsync(x => x.Id == entity.Id))
            {
                _dataContext.Update(entity);
            }
            else
            {
                _dataContext.Add(entity);
            }
            await _dataContext.SaveChangesAsync();
            // The entry is removed rather than replaced, so the next FindAsync reloads the saved
            // row.
            InvalidCache(entity.Id);
            return entity;
        }

        public virtual async Task<IEnumerable<TransactionControlPeriodEntity>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids, Guid actorId)
        {
            // Only the requested ids that belong to the application are found; other ids are
            // ignored, and the return value lists the periods actually deleted.
            List<TransactionControlPeriodEntity> periods = await _dataContext.TransactionControlPeriods.Where(x => x.ApplicationId == applicationId && ids.Contains(x.Id)).ToListAsync();
            _dataContext.TransactionControlPeriods.RemoveRange(periods);
            await _dataContext.SaveChangesAsync();
            foreach (TransactionControlPeriodEntity period in periods)
            {
                InvalidCache(period.Id);
                // The controls are looked up by period id after the period rows are already
                // deleted and saved.
                List<OrderFormPaymentTransactionControlEntity> transactionControls = await _paymentTransactionControlRepository.GetAllByPeriodAsync(applicationId, period.Id);
                await _paymentTransactionControlRepository.DeleteAsync(applicationId, transactionControls.Select(x => x.Id), actorId);
            }
            return periods;
        }

        protected void InvalidCache(Guid id)
        {
            _cacheService.Remove(CacheKey(id));
        }

        private static string CacheKey(Guid id) => $"TransactionControlPeriod_{id}";
    }
}

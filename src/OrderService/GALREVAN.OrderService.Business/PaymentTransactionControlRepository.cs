/*
 * Stores the statement transactions of reconciliation periods in the PaymentTransactionControls
 * set. Reads by transaction id or by period are filtered by application and come back untracked.
 * SaveAsync then decides, entity by entity, between update and insert by asking which ids are
 * already stored, stamps the application id and writes all of them with one SaveChanges.
 * DeleteAsync sends its DELETE straight to the database.
 */
using GALREVAN.OrderService.DB;
using GALREVAN.OrderService.Entities;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.OrderService.Business
{
    public interface IPaymentTransactionControlRepository
    {
        Task<OrderFormPaymentTransactionControlEntity?> FindByTransactionIdAsync(Guid applicationId, string transactionId);

        Task<List<OrderFormPaymentTransactionControlEntity>> GetAllByPeriodAsync(Guid applicationId, Guid periodId);

        Task SaveAsync(Guid applicationId, IEnumerable<OrderFormPaymentTransactionControlEntity> entities);

        Task DeleteAsync(Guid applicationId, IEnumerable<Guid> ids, Guid actorId);
    }

    /// <summary>
    /// Reads leave nothing tracked, so that an instance handed to SaveAsync collides with no copy in the scope's context.
    /// </summary>
    public class PaymentTransactionControlRepository : IPaymentTransactionControlRepository
    {
        private readonly OrderServiceDbContext _dataContext;

        public PaymentTransactionControlRepository(OrderServiceDbContext dataContext)
        {
            _dataContext = dataContext;
        }

        public async Task<OrderFormPaymentTransactionControlEntity?> FindByTransactionIdAsync(Guid applicationId, string transactionId)
        {
            // No order is given, so when several rows of one application share a transaction id,
            // which one comes back is not fixed; null when none matches.
            return await _dataContext.PaymentTransactionControls.AsNoTracking().FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.TransactionId == transactionId);
        }

        public async Task<List<OrderFormPaymentTransactionControlEntity>> GetAllByPeriodAsync(Guid applicationId, Guid periodId)
        {
            return await _dataContext.PaymentTransactionControls.AsNoTracking().Where(x => x.ApplicationId == applicationId && x.PeriodId == periodId).ToListAsync();
        }

        public async Task SaveAsync(Guid applicationId, IEnumerable<OrderFormPaymentTransactionControlEntity> entities)
        {
            // Materialized once because the entities are walked twice and must be the same
            // instances both times.
            List<OrderFormPaymentTransactionControlEntity> list = entities.ToList();
            List<Guid> ids = list.Select(x => x.Id).ToList();
            // One query finds which ids already exist; the lookup is by id alone, not by
            // application.
            List<Guid> knownIds = await _dataContext.PaymentTransactionControls.Where(x => ids.Contains(x.Id)).Select(x => x.Id).ToListAsync();
            foreach (OrderFormPaymentTransactionControlEntity entity in list)
            {
                // The application id is set before attaching, so it is written on insert and
                // update alike.
                entity.ApplicationId = applicationId;
                if (knownIds.Contains(entity.Id))
                {
                    // Update attaches the untracked instance with every property marked modified,
                    // so all columns are overwritten from it, nulls included; this works only
                    // while no copy with this key is tracked.
                    _dataContext.Update(entity);
                }
                else
                {
                    // Two entities with one new id in the list make Add throw on the second,
                    // before anything is saved.
                    _dataContext.Add(entity);
                }
            }
            // One SaveChanges writes all inserts and updates together, in a single transaction by
            // default.
            await _dataContext.SaveChangesAsync();
        }

        public async Task DeleteAsync(Guid applicationId, IEnumerable<Guid> ids, Guid actorId)
        {
            // ExecuteDeleteAsync runs a DELETE at once, without loading rows or calling
            // SaveChanges, and entities the context already tracks are not updated; an empty id
            // list deletes nothing.
            await _dataContext.PaymentTransactionControls.Where(x => x.ApplicationId == applicationId && ids.Contains(x.Id)).ExecuteDeleteAsync();
        }
    }
}

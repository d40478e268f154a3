/*
 * Maps reconciliation periods, statement transactions and order payments to three sets of one EF
 * Core context. Periods and transactions take their Id as key by convention, while payments are
 * keyed by PaymentId explicitly. Both metadata-carrying types store their list as one JSON text
 * column, with a comparer so that changes inside the list are noticed.
 */
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.OrderService.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Newtonsoft.Json;

namespace GALREVAN.OrderService.DB
{
    public class OrderServiceDbContext : DbContext
    {
        public OrderServiceDbContext(DbContextOptions<OrderServiceDbContext> options) : base(options)
        {
        }

        public DbSet<TransactionControlPeriodEntity> TransactionControlPeriods => Set<TransactionControlPeriodEntity>();

        public DbSet<OrderFormPaymentTransactionControlEntity> PaymentTransactionControls => Set<OrderFormPaymentTransactionControlEntity>();

        public DbSet<BaseOrderFormPaymentEntity> OrderPayments => Set<BaseOrderFormPaymentEntity>();

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // EF Core finds a key by convention only in a property named Id or
            // BaseOrderFormPaymentEntityId, so PaymentId has to be declared.
            modelBuilder.Entity<BaseOrderFormPaymentEntity>().HasKey(x => x.PaymentId);
            MapMetadataAsJson<OrderFormPaymentTransactionControlEntity>(modelBuilder);
            MapMetadataAsJson<BaseOrderFormPaymentEntity>(modelBuilder);
        }

        // The metadata of an entity is kept as one JSON text column.
        private static void MapMetadataAsJson<TEntity>(ModelBuilder modelBuilder) where TEntity : class, IMetadataContentEntity
        {
            // The comparer works on serialized JSON: equality and hash compare the text, and the
            // snapshot is a deep copy made by a round trip, so editing an element after loading
            // marks the column modified on SaveChanges. Without it the list reference would be
            // compared and in-place changes would be lost.
            modelBuilder.Entity<TEntity>().Property(x => x.MetadataContentObjs).HasConversion(
                value => JsonConvert.SerializeObject(value),
                json => JsonConvert.DeserializeObject<List<MetadataValue>>(json),
                new ValueComparer<List<MetadataValue>?>(
                    (left, right) => JsonConvert.SerializeObject(left) == JsonConvert.SerializeObject(right),
                    value => JsonConvert.SerializeObject(value).GetHashCode(),
                    value => JsonConvert.DeserializeObject<List<MetadataValue>>(JsonConvert.SerializeObject(value))));
        }
    }
}

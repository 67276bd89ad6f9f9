// Stand-in for nopCommerce (not its source): entity repository kept in memory, and async LINQ helpers (Nop.Data).
using System.Linq.Expressions;
using System.Reflection;
using Nop.Core;

namespace Nop.Data
{
    /// <summary>Stored entities of one type.</summary>
    public interface IRepository<TEntity> where TEntity : BaseEntity
    {
        /// <summary>All entities (copies: changing them changes nothing stored).</summary>
        IQueryable<TEntity> Table { get; }

        /// <summary>A copy of the entity with the id; null when missing.</summary>
        Task<TEntity> GetByIdAsync(int? id);

        /// <summary>Stores a copy and gives the entity its new id.</summary>
        Task InsertAsync(TEntity entity, bool publishEvent = true);

        /// <summary>Stores a copy over the entity with the same id.</summary>
        Task UpdateAsync(TEntity entity, bool publishEvent = true);

        /// <summary>Stores copies over the entities with the same ids.</summary>
        Task UpdateAsync(IList<TEntity> entities, bool publishEvent = true);

        /// <summary>Removes the entity with the entity's id.</summary>
        Task DeleteAsync(TEntity entity, bool publishEvent = true);
    }

    /// <summary>In-memory <see cref="IRepository{TEntity}"/> that stores copies, as a database would (register as a singleton open generic).</summary>
    public class MemoryRepository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
    {
        private static readonly Func<TEntity, TEntity> _clone = CreateClone();

        private readonly SortedDictionary<int, TEntity> _rows = new();
        private int _lastId;

        public IQueryable<TEntity> Table
        {
            get
            {
                lock (_rows)
                    return _rows.Values.Select(_clone).ToList().AsQueryable();
            }
        }

        public Task<TEntity> GetByIdAsync(int? id)
        {
            lock (_rows)
                return Task.FromResult(id.HasValue && _rows.TryGetValue(id.Value, out var row) ? _clone(row) : null);
        }

        public Task InsertAsync(TEntity entity, bool publishEvent = true)
        {
            ArgumentNullException.ThrowIfNull(entity);

            lock (_rows)
            {
                entity.Id = ++_lastId;
                _rows[entity.Id] = _clone(entity);
            }

            return Task.CompletedTask;
        }

        public Task UpdateAsync(TEntity entity, bool publishEvent = true)
        {
            ArgumentNullException.ThrowIfNull(entity);

            lock (_rows)
                Replace(entity);

            return Task.CompletedTask;
        }

        public Task UpdateAsync(IList<TEntity> entities, bool publishEvent = true)
        {
            ArgumentNullException.ThrowIfNull(entities);

            lock (_rows)
            {
                // all or nothing
                if (entities.Any(e => e == null))
                    throw new ArgumentException("The list holds a null entity.", nameof(entities));

                var missing = entities.FirstOrDefault(e => !_rows.ContainsKey(e.Id));
                if (missing != null)
                    throw new InvalidOperationException($"{typeof(TEntity).Name} {missing.Id} is not stored.");

                foreach (var entity in entities)
                    Replace(entity);
            }

            return Task.CompletedTask;
        }

        public Task DeleteAsync(TEntity entity, bool publishEvent = true)
        {
            ArgumentNullException.ThrowIfNull(entity);

            lock (_rows)
                _rows.Remove(entity.Id);

            return Task.CompletedTask;
        }

        private void Replace(TEntity entity)
        {
            if (!_rows.ContainsKey(entity.Id))
                throw new InvalidOperationException($"{typeof(TEntity).Name} {entity.Id} is not stored.");

            _rows[entity.Id] = _clone(entity);
        }

        private static Func<TEntity, TEntity> CreateClone()
        {
            // a shallow copy of every field, whatever the entity type
            var memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
            var copy = (Func<object, object>)Delegate.CreateDelegate(typeof(Func<object, object>), memberwiseClone);
            return entity => (TEntity)copy(entity);
        }
    }

    /// <summary>Async forms of LINQ calls on stored entities.</summary>
    public static class AsyncQueryableExtensions
    {
        public static Task<List<TSource>> ToListAsync<TSource>(this IQueryable<TSource> source)
        {
            return Task.FromResult(source.ToList());
        }

        public static Task<TSource> FirstOrDefaultAsync<TSource>(this IQueryable<TSource> source)
        {
            return Task.FromResult(source.FirstOrDefault());
        }

        public static Task<TSource> FirstOrDefaultAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, bool>> predicate)
        {
            return Task.FromResult(source.FirstOrDefault(predicate));
        }
    }
}

// Stand-in for Volo.Abp.Uow (not served here). A unit of work is ambient for the async flow that
// began it, owns the DbContexts used in it, saves them when it completes and disposes them with
// itself. Each Begin starts a new one: joining an outer unit of work is not modelled.
using Microsoft.EntityFrameworkCore;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Uow;

public interface IUnitOfWork : IDisposable
{
    TDbContext GetOrAddDbContext<TDbContext>(Func<TDbContext> create) where TDbContext : DbContext;

    Task CompleteAsync(CancellationToken cancellationToken = default);
}

public interface IUnitOfWorkManager
{
    IUnitOfWork Current { get; }

    IUnitOfWork Begin(bool requiresNew = false);
}

public class UnitOfWorkManager : IUnitOfWorkManager, ISingletonDependency
{
    private readonly AsyncLocal<IUnitOfWork> _current = new();

    public IUnitOfWork Current => _current.Value;

    public IUnitOfWork Begin(bool requiresNew = false)
    {
        var outer = _current.Value;
        return _current.Value = new UnitOfWork(() => _current.Value = outer);
    }

    private class UnitOfWork(Action restoreOuter) : IUnitOfWork
    {
        private readonly Dictionary<Type, DbContext> _dbContexts = [];

        public TDbContext GetOrAddDbContext<TDbContext>(Func<TDbContext> create) where TDbContext : DbContext
        {
            if (!_dbContexts.TryGetValue(typeof(TDbContext), out var dbContext))
            {
                _dbContexts[typeof(TDbContext)] = dbContext = create();
            }
            return (TDbContext)dbContext;
        }

        public async Task CompleteAsync(CancellationToken cancellationToken = default)
        {
            foreach (var dbContext in _dbContexts.Values)
            {
                await dbContext.SaveChangesAsync(cancellationToken);
            }
        }

        public void Dispose()
        {
            foreach (var dbContext in _dbContexts.Values)
            {
                dbContext.Dispose();
            }
            restoreOuter();
        }
    }
}

/*
 * Provides the shared EF Core context, a generic repository, a transaction helper and registration
 * helpers. Modules add model parts as singleton Action<ModelBuilder> delegates. ZeroDbContext
 * receives all of them and applies them when its model is built, so every part must be registered
 * before the first context is used. Repo saves on every add and remove, and TransactionalExecutor
 * groups such saves into one transaction.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.FSharp.Core;
using Newtonsoft.Json;

namespace FenbeRen.Zero.DAL;

/// <summary>The platform's DbContext: its model is what the modules register by AddDbContextOnModelCreating.</summary>
public class ZeroDbContext(DbContextOptions<ZeroDbContext> options, IEnumerable<Action<ModelBuilder>> modelParts) : DbContext(options)
{
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Parts run in registration order. EF Core builds the model once and caches it, so a part
        // registered later has no effect.
        foreach (var part in modelParts) part(modelBuilder);
    }
}

public class TransactionalExecutor(ZeroDbContext db) : ITransactionalExecutor
{
    public async Task<FSharpResult<T, TErr>> ExecuteAsync<T, TErr>(Func<Task<FSharpResult<T, TErr>>> func)
    {
        await using var tx = await db.Database.BeginTransactionAsync();
        var result = await func();
        // Only an Ok result commits and an Error result rolls back. If an exception is thrown, the
        // uncommitted transaction is rolled back when it is disposed.
        if (result.IsOk) await tx.CommitAsync();
        else await tx.RollbackAsync();
        return result;
    }
}

public record PagedList<T>(IList<T> Items, int Total, int Current, int PageSize);

public interface IRepo<T, TKey> where T : class
{
    Task<T?> FindAsync(TKey id);
    Task<PagedList<T>> PaginateAsync(int current, int pageSize, Func<IQueryable<T>, IQueryable<T>> filter);
    Task<IList<T>> TopAsync(int n, Func<IQueryable<T>, IQueryable<T>> filter);
    Task AddAsync(T entity);
    Task RemoveAsync(T entity);
    Task SaveAsync();
}

public class Repo<T, TKey>(ZeroDbContext db) : IRepo<T, TKey> where T : class
{
    protected ZeroDbContext Db { get; } = db;

    public async Task<T?> FindAsync(TKey id) => await Db.Set<T>().FindAsync(id);

    public async Task<PagedList<T>> PaginateAsync(int current, int pageSize, Func<IQueryable<T>, IQueryable<T>> filter)
    {
        var q = filter(Db.Set<T>());
        // current is 1-based: current 3 with pageSize 10 skips 20 rows and takes 10. Total counts
        // the whole filtered query, not just the page.
        return new(await q.Skip((current - 1) * pageSize).Take(pageSize).ToListAsync(), await q.CountAsync(), current, pageSize);
    }

    public async Task<IList<T>> TopAsync(int n, Func<IQueryable<T>, IQueryable<T>> filter) => await filter(Db.Set<T>()).Take(n).ToListAsync();

    public async Task AddAsync(T entity)
    {
        Db.Add(entity);
        // Saves at once, so each add is its own save unless it runs inside TransactionalExecutor.
        await Db.SaveChangesAsync();
    }

    public async Task RemoveAsync(T entity)
    {
        Db.Remove(entity);
        await Db.SaveChangesAsync();
    }

    public Task SaveAsync() => Db.SaveChangesAsync();
}

public static class ZeroDalExtensions
{
    public static IServiceCollection AddZeroDbContext(this IServiceCollection services, Action<DbContextOptionsBuilder> options) =>
        services.AddDbContext<ZeroDbContext>(options).AddScoped<ITransactionalExecutor, TransactionalExecutor>();

    public static IServiceCollection AddDbContextOnModelCreating<TEntity, TConfig>(this IServiceCollection services)
        where TEntity : class where TConfig : IEntityTypeConfiguration<TEntity>, new() =>
        services.AddSingleton(new Action<ModelBuilder>(b => b.ApplyConfiguration(new TConfig())));

    /// <summary>Holds the member as JSON text; the comparer lets a change inside it reach the database.</summary>
    public static PropertyBuilder<T> HasJsonConversion<T>(this PropertyBuilder<T> property) where T : class =>
        property.HasConversion(v => Write(v), s => Read<T>(s),
            new ValueComparer<T>((a, b) => Write(a) == Write(b), v => Write(v).GetHashCode(), v => Read<T>(Write(v))));

    /// <summary>
    /// Write also feeds the comparer. Two values are equal when their JSON text is equal, and a
    /// snapshot is a round trip through JSON, so the snapshot never shares objects with the tracked
    /// value.
    /// </summary>
    public static string Write(object? value) => JsonConvert.SerializeObject(value);

    public static T Read<T>(string json) => JsonConvert.DeserializeObject<T>(json)!;
}

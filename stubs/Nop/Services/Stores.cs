// Stand-in for nopCommerce (not its source): store service (Nop.Services.Stores), in memory.
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Services.Stores;

/// <summary>Stores.</summary>
public interface IStoreService
{
    Task<Store> GetStoreByIdAsync(int storeId);
}

/// <summary><see cref="IStoreService"/> over the store repository.</summary>
public class StoreService : IStoreService
{
    private readonly IRepository<Store> _storeRepository;

    public StoreService(IRepository<Store> storeRepository)
    {
        _storeRepository = storeRepository;
    }

    public async Task<Store> GetStoreByIdAsync(int storeId)
    {
        return storeId <= 0 ? null : await _storeRepository.GetByIdAsync(storeId);
    }
}

/*
 * Async store of class objects by string key: fetch every object of a type, fetch one, insert or
 * replace, and delete.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Bradano.RenreRix.Core.Cache
{
    public interface IKeyedObjectStore
    {
        Task<IEnumerable<T>> GetAllAsync<T>() where T: class;
        Task<T> GetAsync<T>(string key) where T: class;
        Task InsertOrUpdateAsync<T>(string key, T value) where T: class;
        Task DeleteAsync<T>(string key) where T : class;
    }
}

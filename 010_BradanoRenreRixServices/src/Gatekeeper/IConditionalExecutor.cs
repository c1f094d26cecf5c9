/*
 * Declares an executor that takes a task factory rather than a started task, plus two network
 * actions.
 */
using System;
using System.Threading.Tasks;

namespace Bradano.RenreRix.Services.Gatekeeper
{
    public interface IConditionalExecutor
    {
        Task<T> GetResultOrDefaultAsync<T>(Func<Task<T>> guardedFunction);
    }

    public enum NetworkAction
    {
        Download = 0,
        Stream = 1,
    }
}

/*
 * Runs a command once by feeding the single value of a no-op Observable.Start into ReactiveUI's
 * InvokeCommand.
 */
using System.Reactive.Linq;
using ReactiveUI;

namespace Bradano.RenreRix.Forms.Extensions
{
    public static class ReactiveCommandExtensions
    {
        public static void InvokeCommand<TParam, TResult>(this ReactiveCommand<TParam, TResult> command) =>
            Observable.Start(() => { }).InvokeCommand(command);
    }
}

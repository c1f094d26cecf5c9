/*
 * Runs a command once with a Unit value through ReactiveUI's InvokeCommand, which skips execution
 * while the command cannot execute.
 */
using ReactiveUI;
using System.Reactive.Linq;
using RenreRixUnit = System.Reactive.Unit;

namespace Bradano.RenreRix.App.Extensions
{
    public static class ReactiveCommandExtensions
    {
        public static void InvokeCommand<TParam, TResult>(this ReactiveCommand<TParam, TResult> command) =>
            Observable.Return(RenreRixUnit.Default)
                .InvokeCommand(command);
    }
}

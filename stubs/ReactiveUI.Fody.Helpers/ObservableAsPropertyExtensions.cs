// Stand-in for ReactiveUI.Fody.Helpers' ToPropertyEx extension, written from this app's callers.
using System;
using System.Linq.Expressions;
using System.Reactive.Concurrency;
using System.Reflection;

namespace ReactiveUI.Fody.Helpers
{
    public static class ObservableAsPropertyExtensions
    {
        /// <summary>
        /// The woven [ObservableAsProperty] property reads its value from this field.
        /// </summary>
        public const string HelperFieldPrefix = "$";

        /// <summary>
        /// Backs an [ObservableAsProperty] property with <paramref name="item"/>: the helper made by
        /// ReactiveUI's ToProperty goes into the field the weaver added for that property, replacing
        /// any earlier one. The caller owns the returned helper (disposing it stops the updates).
        /// </summary>
        public static ObservableAsPropertyHelper<TRet> ToPropertyEx<TObj, TRet>(
            this IObservable<TRet> item,
            TObj source,
            Expression<Func<TObj, TRet>> property,
            TRet initialValue = default,
            bool deferSubscription = false,
            IScheduler scheduler = null)
            where TObj : class, IReactiveObject
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            var member = (property?.Body as MemberExpression)?.Member as PropertyInfo
                ?? throw new ArgumentException("Expected a property of the source, e.g. x => x.Name.", nameof(property));

            var field = member.DeclaringType.GetField(HelperFieldPrefix + member.Name, BindingFlags.Instance | BindingFlags.NonPublic)
                ?? throw new InvalidOperationException(
                    $"{member.DeclaringType.FullName}.{member.Name} has no helper field: mark it [ObservableAsProperty] and build with the ReactiveUI weaver.");

            // The helper goes into the field before it subscribes, so a value that arrives at once
            // is already what the getter returns when PropertyChanged is raised for it.
            var helper = item.ToProperty(source, member.Name, initialValue, true, scheduler);
            field.SetValue(source, helper);
            if (!deferSubscription)
            {
                _ = helper.Value;
            }

            return helper;
        }
    }
}

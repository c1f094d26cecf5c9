/*
 * Holds one of two values; the private constructors force building through Create, whose overload
 * is picked by the argument's compile-time type and leaves the other property default.
 */
namespace Bradano.Meps.XPlat.Core.Utils {
    public sealed class Either<TThis, TThat> {
        private Either(TThis this_) {
            This = this_;
        }

        private Either(TThat that) {
            That = that;
        }

        public TThis This { get; }
        public TThat That { get; }

        public static Either<TThis, TThat> Create(TThis this_) {
            return new Either<TThis, TThat>(this_);
        }

        public static Either<TThis, TThat> Create(TThat that) {
            return new Either<TThis, TThat>(that);
        }
    }
}

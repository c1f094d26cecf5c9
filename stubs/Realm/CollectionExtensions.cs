// Stand-in for the Realm .NET string query extension Filter (package Realm), written from this app's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Realms
{
    public static class CollectionExtensions
    {
        private static readonly Regex Token = new Regex(@"\G\s*(\$\d+|==|=|&&|[A-Za-z_][\w.]*)\s*");

        /// <summary>
        /// Narrows a query with a predicate in the realm query language, in the forms this app uses:
        /// comparisons "keyPath OP $n" joined by AND (or &amp;&amp;). The key path uses stored ([MapTo])
        /// or property names and may cross links (Language.Symbol). OP is == (or =), LIKE (wildcards
        /// * and ?, letter case ignored) or BEGINSWITH (ordinal). The result stays lazy: it is
        /// evaluated on the current objects each time it is enumerated.
        /// </summary>
        public static IQueryable<T> Filter<T>(this IQueryable<T> query, string predicate, params object[] arguments)
        {
            var tokens = new List<string>();
            for (var at = 0; at < predicate.Length;)
            {
                var match = Token.Match(predicate, at);
                if (!match.Success)
                {
                    throw Error(predicate, $"unexpected text at {at}");
                }
                tokens.Add(match.Groups[1].Value);
                at += match.Length;
            }
            var comparisons = new List<Func<object, bool>>();
            for (var i = 0; ; i += 4)
            {
                if (tokens.Count < i + 3 || !tokens[i + 2].StartsWith("$") || int.Parse(tokens[i + 2].Substring(1)) >= arguments.Length)
                {
                    throw Error(predicate, "expected 'keyPath OP $n' with an argument for $n");
                }
                comparisons.Add(Comparison(predicate, tokens[i], tokens[i + 1].ToUpperInvariant(), arguments[int.Parse(tokens[i + 2].Substring(1))]));
                if (tokens.Count == i + 3)
                {
                    break;
                }
                if (tokens[i + 3] != "&&" && !tokens[i + 3].Equals("AND", StringComparison.OrdinalIgnoreCase))
                {
                    throw Error(predicate, $"unsupported '{tokens[i + 3]}'");
                }
            }
            return Enumerable.Where(query, item => comparisons.All(comparison => comparison(item))).AsQueryable();
        }

        private static Func<object, bool> Comparison(string predicate, string path, string op, object argument)
        {
            switch (op)
            {
                case "==":
                case "=":
                    return item => Equals(Resolve(predicate, item, path), argument);
                case "LIKE":
                    var pattern = argument is string wildcards
                        ? new Regex("^" + Regex.Escape(wildcards).Replace(@"\*", ".*").Replace(@"\?", ".") + "$",
                            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline)
                        : null;
                    return item => Resolve(predicate, item, path) is string text ? pattern?.IsMatch(text) == true : argument == null;
                case "BEGINSWITH":
                    return item => Resolve(predicate, item, path) is string text && argument is string prefix && text.StartsWith(prefix, StringComparison.Ordinal);
                default:
                    throw Error(predicate, $"unsupported operator '{op}'");
            }
        }

        /// <summary>Follows a key path; a null link gives null, and a stored name may hold dots itself.</summary>
        private static object Resolve(string predicate, object target, string path)
        {
            if (target == null)
            {
                return null;
            }
            var member = StoredType.Member(target.GetType(), path);
            if (member != null)
            {
                return member.GetValue(target);
            }
            for (var dot = path.IndexOf('.'); dot > 0; dot = path.IndexOf('.', dot + 1))
            {
                member = StoredType.Member(target.GetType(), path.Substring(0, dot));
                if (member != null)
                {
                    return Resolve(predicate, member.GetValue(target), path.Substring(dot + 1));
                }
            }
            throw Error(predicate, $"{target.GetType().Name} has no property '{path}'");
        }

        private static ArgumentException Error(string predicate, string problem)
            => new ArgumentException($"Cannot parse query '{predicate}': {problem}.");
    }
}

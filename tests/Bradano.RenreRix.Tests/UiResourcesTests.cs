/*
 * Fails if any public static string of AppResources is null, empty or whitespace. Also checks that
 * the languages prompt still carries a {count} placeholder, which callers fill by plain text
 * replacement.
 */
using System.Linq;
using System.Reflection;
using Bradano.RenreRix.App.Strings;
using Xunit;

namespace Bradano.RenreRix.Tests
{
    public class UiResourcesTests
    {
        [Fact]
        public void EveryAppResourcesTextIsFound()
        {
            var missing = typeof(AppResources).GetProperties(BindingFlags.Public | BindingFlags.Static)
                .Where(p => p.PropertyType == typeof(string))
                .Where(p => string.IsNullOrWhiteSpace((string)p.GetValue(null)))
                .Select(p => p.Name)
                .ToList();

            Assert.Empty(missing);
            Assert.Equal("Search 12 languages", AppResources.search_prompt_languages.Replace("{count}", "12"));
        }
    }
}

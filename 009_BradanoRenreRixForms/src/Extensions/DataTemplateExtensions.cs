/*
 * Creates content from a template for a given item, first letting a DataTemplateSelector pick the
 * concrete template for that item and container. A null template throws.
 */
using Validation;
using Xamarin.Forms;

namespace Bradano.RenreRix.Forms.Extensions
{
    public static class DataTemplateExtensions
    {
        public static object CreateContent(this DataTemplate template, object item, BindableObject container)
        {
            Requires.NotNull(template, nameof(template));

            if (template is DataTemplateSelector selector)
            {
                template = selector.SelectTemplate(item, container);
            }

            return template.CreateContent();
        }
    }
}

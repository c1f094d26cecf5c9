/*
 * A read-only category tree node: it holds its media as a list of strings and nests child
 * categories through Subcategories.
 */
using System.Collections;
using System.Collections.Generic;

namespace Bradano.Meps.Mediator.Entity
{
    public interface ICategory
    {
        IImages Images { get; }
        
        string Key { get;}

        ILanguage Language { get; }

        IList<string> Media { get; }
        
        string Name { get; }

        IList<ICategory> Subcategories { get; }

        string Type { get; }
    }
}

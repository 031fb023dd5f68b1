/*
 * Contract exposing a list of property names whose values are read by name as plain objects.
 */
using System.Collections.Generic;

namespace DalroLia.V2.Contracts
{
    public interface IDalroLiaPropertySource
    {
        IList<string> PropertyNames { get; }
        object GetPropertyValue(string propertyName);
    }
}

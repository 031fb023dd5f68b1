/*
 * Contract for a source exposing named properties, each read by name as an object.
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

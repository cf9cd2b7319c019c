using System.Collections.Generic;

// In SC.Server.Model because LicenseManager (SC.Server.Business.Licensing) names it with only SC.Server.Model imported.
namespace SC.Server.Model
{
    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
    }
}

using System;
using SC.Server.Model;

namespace SC.Server.Business.Licensing
{
    /// <summary>
    /// A licensing row whose hash does not match its columns: it was changed outside the code.
    /// </summary>
    public class DataIntegrityException : Exception
    {
        public DataIntegrityException(HashableEntity entity)
            : base(string.Format("The stored hash of a {0} row does not match its data", entity.GetType().Name))
        {
            Entity = entity;
        }

        public HashableEntity Entity { get; private set; }
    }
}

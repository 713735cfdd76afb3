using System.Collections.Generic;
using System.Linq;

namespace LANNOLOR.Services.GIS
{
    /// <summary>
    /// Base of the repositories that hold feature collections, each found by its Id.
    /// </summary>
    public abstract class BaseGisRepository<TId>
    {
        /// <summary>
        /// Gets the collection with the specified id, or nothing; the filter may be ignored.
        /// </summary>
        public abstract Maybe<FeatureCollection<TId>> Get(TId id, IEnumerable<QueryCondition> filter, bool associations);

        /// <summary>
        /// Gets the collection with the specified id, or nothing.
        /// </summary>
        public abstract Maybe<FeatureCollection<TId>> Get(TId id, bool associations);

        /// <summary>
        /// Gets all collections.
        /// </summary>
        public abstract IEnumerable<FeatureCollection<TId>> GetAll();

        /// <summary>
        /// Gets the collection with the specified id, without associations.
        /// </summary>
        public Maybe<FeatureCollection<TId>> Get(TId id)
        {
            return Get(id, false);
        }

        /// <summary>
        /// True when a collection with the specified id is held.
        /// </summary>
        public bool Contains(TId id)
        {
            return Get(id).Any();
        }
    }
}

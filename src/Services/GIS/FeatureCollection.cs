/*
 * Groups features that share one list of attribute definitions under an id and a name. The
 * collection is built empty and filled afterwards.
 */
using System.Collections.Generic;

namespace LANNOLOR.Services.GIS
{
    /// <summary>
    /// A named set of features that share one list of attribute definitions.
    /// </summary>
    public class FeatureCollection<TId>
    {
        private TId _id;
        private string _name;
        private List<Attribute> _attributes;
        private List<Feature> _features;

        public TId Id
        {
            get { return _id; }
        }

        public string Name
        {
            get { return _name; }
        }

        public List<Attribute> Attributes
        {
            get { return _attributes; }
        }

        public List<Feature> Features
        {
            get { return _features; }
        }

        public FeatureCollection(TId id, string name)
        {
            _id = id;
            _name = name;
            // Both lists start empty and are exposed directly through their properties, so callers
            // add definitions and features to them in place.
            _attributes = new List<Attribute>();
            _features = new List<Feature>();
        }
    }
}

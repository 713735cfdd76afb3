/*
 * Holds one geometry, fixed at construction, and a bag of attribute values keyed by name. The bag
 * starts empty and is filled by whoever builds the feature.
 */
using System.Collections.Generic;

namespace LANNOLOR.Services.GIS
{
    /// <summary>
    /// One geometry with its attribute values, keyed by attribute name.
    /// </summary>
    public class Feature
    {
        private IGeometry _geometry;
        private Dictionary<string, object> _attributeValues;

        public IGeometry Geometry
        {
            get { return _geometry; }
        }

        public Dictionary<string, object> AttributeValues
        {
            get { return _attributeValues; }
        }

        public Feature(IGeometry geometry)
        {
            _geometry = geometry;
            _attributeValues = new Dictionary<string, object>();
        }
    }
}

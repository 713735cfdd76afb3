using System;

namespace LANNOLOR.Services.GIS
{
    /// <summary>
    /// The definition of one attribute of a feature collection: its name, type and length.
    /// </summary>
    public class Attribute
    {
        private string _name;
        private Type _type;
        private int _length;

        public string Name
        {
            get { return _name; }
        }

        public Type Type
        {
            get { return _type; }
        }

        public int Length
        {
            get { return _length; }
        }

        public Attribute(string name, Type type, int length)
        {
            _name = name;
            _type = type;
            _length = length;
        }
    }
}

// Part of the stand-in for the native PFS library (see PFSDllWrapper.cs).
using System.Collections.Generic;

namespace LANNOLOR.PFS
{
    /// <summary>
    /// One section of a PFS file, or the file's top level: its subsections and its keywords, each
    /// keyword with its parameters as written (strings still in their quotes), in file order.
    /// </summary>
    public class PFSSection
    {
        private List<PFSSection> _sections = new List<PFSSection>();
        private List<KeyValuePair<string, List<string>>> _keywords = new List<KeyValuePair<string, List<string>>>();

        public List<PFSSection> Sections
        {
            get { return _sections; }
        }

        public List<KeyValuePair<string, List<string>>> Keywords
        {
            get { return _keywords; }
        }
    }
}

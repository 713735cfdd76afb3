// Stand-in for the native PFS library that LANNOLOR.PFS.PFSDllWrapper wraps, which cannot be had
// here: a small managed reader of the PFS text format with the calls that IsybauConfiguration makes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace LANNOLOR.PFS
{
    /// <summary>
    /// Reads PFS parameter files. "[Name]" opens a section and "EndSect" closes it, sections nest,
    /// "Keyword = p1, p2, ..." lines sit inside a section and "//" starts a comment; a parameter is
    /// a 'quoted string' or a bare number. The file, its sections, keywords and parameters are
    /// reached through handles and numbered from 1; whatever is not there throws.
    /// </summary>
    public static class PFSDllWrapper
    {
        /// <summary>
        /// Every handle given out, with the file handle it was reached through and what it stands
        /// for: a PFSSection, a keyword's parameter list or one parameter as written.
        /// </summary>
        private static Dictionary<IntPtr, KeyValuePair<IntPtr, object>> _handles = new Dictionary<IntPtr, KeyValuePair<IntPtr, object>>();
        private static long _lastHandle = 0;

        /// <summary>
        /// Parses the file and returns its handle. The flag is passed true by the only caller and
        /// changes nothing here.
        /// </summary>
        public static IntPtr pfsLoadFile(string fileName, bool flag)
        {
            PFSSection root = Parse(File.ReadAllLines(fileName));
            lock (_handles)
            {
                IntPtr file = new IntPtr(++_lastHandle);
                _handles.Add(file, new KeyValuePair<IntPtr, object>(file, root));
                return file;
            }
        }

        /// <summary>
        /// The file's top level, whose subsections are the file's top-level sections.
        /// </summary>
        public static IntPtr pfsGetRoot(IntPtr file)
        {
            lock (_handles)
            {
                if (_handles[file].Key != file)
                    throw new ArgumentException("Not a file handle");
            }
            return Issue(file, Target<PFSSection>(file));
        }

        public static IntPtr pfsSectionByNum(IntPtr section, int num)
        {
            return Issue(section, Target<PFSSection>(section).Sections[num - 1]);
        }

        public static int pfsGetNoSections(IntPtr section)
        {
            return Target<PFSSection>(section).Sections.Count;
        }

        public static int pfsGetNoKeywords(IntPtr section)
        {
            return Target<PFSSection>(section).Keywords.Count;
        }

        /// <summary>
        /// The num-th keyword of this name in the section, counting only keywords of that name.
        /// </summary>
        public static IntPtr pfsKeywordByNameNum(IntPtr section, string name, int num)
        {
            int found = 0;
            foreach (KeyValuePair<string, List<string>> keyword in Target<PFSSection>(section).Keywords)
            {
                if (keyword.Key == name && ++found == num)
                    return Issue(section, keyword.Value);
            }
            throw new KeyNotFoundException("No keyword " + name + " number " + num);
        }

        public static int pfsGetNoParams(IntPtr keyword)
        {
            return Target<List<string>>(keyword).Count;
        }

        public static IntPtr pfsParamByNum(IntPtr keyword, int num)
        {
            return Issue(keyword, Target<List<string>>(keyword)[num - 1]);
        }

        /// <summary>
        /// A string parameter's text without its quotes; a number throws.
        /// </summary>
        public static string pfsGetString(IntPtr param)
        {
            string text = Target<string>(param);
            if (!text.StartsWith("'"))
                throw new FormatException("Not a string parameter: " + text);
            return text.Substring(1, text.Length - 2);
        }

        /// <summary>
        /// A whole-number parameter's value; a string or a fraction throws.
        /// </summary>
        public static int pfsGetInt(IntPtr param)
        {
            return int.Parse(Target<string>(param), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Releases the file and every handle reached through it, and sets the handle to zero.
        /// </summary>
        public static void pfsClose(ref IntPtr file)
        {
            lock (_handles)
            {
                IntPtr closing = file;
                if (_handles[closing].Key != closing)
                    throw new ArgumentException("Not a file handle");
                foreach (KeyValuePair<IntPtr, KeyValuePair<IntPtr, object>> entry in new List<KeyValuePair<IntPtr, KeyValuePair<IntPtr, object>>>(_handles))
                {
                    if (entry.Value.Key == closing)
                        _handles.Remove(entry.Key);
                }
            }
            file = IntPtr.Zero;
        }

        private static IntPtr Issue(IntPtr reachedFrom, object target)
        {
            lock (_handles)
            {
                IntPtr handle = new IntPtr(++_lastHandle);
                _handles.Add(handle, new KeyValuePair<IntPtr, object>(_handles[reachedFrom].Key, target));
                return handle;
            }
        }

        /// <summary>
        /// What the handle stands for; an unknown or closed handle, or one of another kind, throws.
        /// </summary>
        private static T Target<T>(IntPtr handle)
        {
            lock (_handles)
            {
                return (T)_handles[handle].Value;
            }
        }

        private static PFSSection Parse(string[] lines)
        {
            Stack<PFSSection> open = new Stack<PFSSection>();
            open.Push(new PFSSection());
            foreach (string fullLine in lines)
            {
                List<string> parts = Split(fullLine);
                string line = parts[0].Trim();
                if (line == "" && parts.Count == 1)
                    continue;
                if (parts.Count == 1 && line.StartsWith("[") && line.EndsWith("]"))
                {
                    PFSSection section = new PFSSection();
                    open.Peek().Sections.Add(section);
                    open.Push(section);
                }
                else if (parts.Count == 1 && line == "EndSect")
                {
                    if (open.Count == 1)
                        throw new FormatException("EndSect outside a section");
                    open.Pop();
                }
                else
                {
                    int equals = line.IndexOf('=');
                    if (equals < 1 || open.Count == 1)
                        throw new FormatException("Not a keyword line inside a section: " + fullLine);
                    parts[0] = line.Substring(equals + 1);
                    List<string> parameters = new List<string>();
                    foreach (string part in parts)
                    {
                        string param = part.Trim();
                        double number;
                        bool quoted = param.Length > 1 && param.StartsWith("'") && param.EndsWith("'");
                        if (!quoted && !double.TryParse(param, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                            throw new FormatException("Not a string or a number: " + param);
                        parameters.Add(param);
                    }
                    open.Peek().Keywords.Add(new KeyValuePair<string, List<string>>(line.Substring(0, equals).Trim(), parameters));
                }
            }
            if (open.Count != 1)
                throw new FormatException("Section without EndSect");
            return open.Pop();
        }

        /// <summary>
        /// Cuts a line at its commas and drops its comment, both outside quotes.
        /// </summary>
        private static List<string> Split(string line)
        {
            List<string> parts = new List<string>();
            bool quoted = false;
            int start = 0;
            for (int i = 0; i < line.Length; i++)
            {
                if (line[i] == '\'')
                    quoted = !quoted;
                else if (!quoted && line[i] == ',')
                {
                    parts.Add(line.Substring(start, i - start));
                    start = i + 1;
                }
                else if (!quoted && line[i] == '/' && i + 1 < line.Length && line[i + 1] == '/')
                {
                    line = line.Substring(0, i);
                    break;
                }
            }
            parts.Add(line.Substring(start));
            return parts;
        }
    }
}

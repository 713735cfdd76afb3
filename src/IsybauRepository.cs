/*
 * Converts between an XML network file and in-memory feature collections, driven by a
 * configuration of table and field import rules. ReadIsybauFile loads the file at the
 * constructor's path and fills one DataTable of text columns per table rule, using XPath lookups.
 * It then turns each table into a FeatureCollection: the first two rules give point features, and
 * the third gives lines whose ends are looked up in those two collections. WriteIsybauFile expects
 * exactly three table rules, in the order manholes, structures, links, and writes the collections
 * back to the same path as nested XML. Both directions share one list of collections, which Get,
 * GetAll and Set expose, and the identifier read from the file header is kept on the configuration
 * so that the write can repeat it.
 */
using LANNOLOR.Services;
using LANNOLOR.Services.GIS;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

namespace LANNOLOR.Services.Provider.AmeliaXML
{
	/// <summary>
	/// Class IsybauRepository
	/// </summary>
	public class IsybauRepository : BaseGisRepository<string>
    {
        /// <summary>
        /// Path used both as the read source and as the write target, so a read followed by a write
        /// replaces the file that was read.
        /// </summary>
        string _xmlFileName;
        /// <summary>
        /// Shared store of collections: ReadIsybauFile replaces and fills it, Set swaps it, and the
        /// Get overloads, GetAll and the link geometry lookup read from it.
        /// </summary>
        List<FeatureCollection<string>> _featureCollections;

        /// <summary>
        /// Initializes a new instance of the <see cref="IsybauRepository" /> class.
        /// </summary>
        /// <param name="xmlFileName">Name of the XML file.</param>
        public IsybauRepository(string xmlFileName)
        {
            _xmlFileName = xmlFileName;
            _featureCollections = new List<FeatureCollection<string>>();
        }

        /// <summary>
        /// Linear search by Id over the stored collections. Because TableToFeatureCollection uses
        /// the table name as Id, this finds collections by table rule name; it returns the first
        /// match, or null when none matches.
        /// </summary>
        private FeatureCollection<string> GetFeatureCollection(string id)
        {
            foreach (FeatureCollection<string> fc in _featureCollections)
                if (fc.Id == id)
                    return fc;

            return null;
        }

        /// <summary>
        /// Reads the isybau file.
        /// </summary>
        /// <param name="config">The configuration.</param>
        /// <returns>True if file was successfully processed else false</returns>
		public bool ReadIsybauFile(IsybauConfiguration config)
		{
			// Every failure below, whether in loading, XPath, duplicate columns or number parsing,
			// lands in the bare catch and makes the method return false without logging.
			// Collections finished before the failure stay in the list.
			try
			{
				XmlDocument doc = new XmlDocument();
				// With no resolver, loading the document fetches no external resources such as a
				// referenced DTD.
				doc.XmlResolver = null;
				doc.Load(_xmlFileName);
                // Create the XmlNamespaceManager.
                XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
                // Paths built by GetXmlNamespaceName carry the configured NamespaceSeparator. When
                // it uses the prefix "r", that prefix must be registered here, or the XPath
                // queries throw and the read fails.
                if (config.XmlNamespace != "")
                    nsmgr.AddNamespace("r", config.XmlNamespace);

                // The header identifier is stored on the configuration, so WriteIsybauFile can
                // write the same value into both of its Kennung elements.
                XmlNode kennungNode = doc.SelectSingleNode("/" + GetXmlNamespaceName("Identifikation/Datenkollektive/Kennungen/Kollektiv/Kennung", config), nsmgr);
                if (kennungNode != null)
                    config.KennungID = kennungNode.InnerText;

                // Table rules run in order, and each finished collection is added before the next
                // starts. The link table must come after the manhole and structure tables, because
                // TableToFeatureCollection looks up their collections by name to build link lines.
                // Each read starts from an empty list, so no collection of an earlier read is found.
                _featureCollections = new List<FeatureCollection<string>>();
                foreach (TableImportRule tableRule in config.TableRules)
                {
                    // The path is absolute, starting with "/", so it is evaluated from the
                    // document root whatever the context node is.
                    XmlNodeList nodeList = doc.DocumentElement.SelectNodes("/" + GetXmlNamespaceName(tableRule.XmlFileSectionName, config), nsmgr);

                    DataTable table = new DataTable(tableRule.TableName);

                    foreach (FieldImportRule fieldRule in tableRule.FieldRules)
                    {
                        // Each field rule gets one text column. TargetFieldName wins when set;
                        // otherwise the last path segment is used, so "Kante/Profil/Profilhoehe"
                        // with separator "/" becomes "Profilhoehe".
                        string tableFieldName = "";
                        if (fieldRule.TargetFieldName != "")
                            tableFieldName = fieldRule.TargetFieldName;
                        else
                            tableFieldName = fieldRule.SourceFieldName.Contains(config.SectionSeparator) ? fieldRule.SourceFieldName.Substring(fieldRule.SourceFieldName.LastIndexOf(config.SectionSeparator) + 1) : fieldRule.SourceFieldName;

                        // Columns added by name alone get the string type, which is why later code
                        // casts cell values to string. Two rules that give the same column name
                        // throw here and end the read with false.
                        table.Columns.Add(tableFieldName);
                        // The chosen name is written back onto the rule object. Row filling below,
                        // TableToFeatureCollection's name map and GetImportRuleBySourceName
                        // callers all rely on TableFieldName being set by this loop.
                        fieldRule.TableFieldName = tableFieldName;
                    }

                    // One candidate row per matching XML element. A field that finds no value
                    // leaves its cell as DBNull.
                    foreach (XmlNode node in nodeList)
                    {
                        // The row is skipped entirely when the table's condition field does not
                        // hold exactly the condition value.
                        if (tableRule.ConditionField != "" && !EvaluateCondition(tableRule, node, config, nsmgr)) // don't create rows without match
                            continue;

                        // The row is added before its fields are filled, so even a row where no
                        // field matches appears in the table.
                        DataRow newRow = table.Rows.Add();

                        foreach (FieldImportRule fieldRule in tableRule.FieldRules)
                        {
                            bool valueMatch = true;
                            // A sequence number other than -1 picks the n-th occurrence of a
                            // repeated parent section instead of the first child found.
                            if (fieldRule.SectionSequenceNum != -1)
                            {
                                int num = 0;
                                // The source path is split at its last separator into a parent
                                // path relative to the row node and a final element name. A path
                                // with no separator would make LastIndexOf return -1 and Substring
                                // throw.
                                var parentSectionName = fieldRule.SourceFieldName.Substring(0, fieldRule.SourceFieldName.LastIndexOf(config.SectionSeparator));
                                var elementName = fieldRule.SourceFieldName.Substring(fieldRule.SourceFieldName.LastIndexOf(config.SectionSeparator) + 1);
                                XmlNodeList parentNodeList = node.SelectNodes(GetXmlNamespaceName(parentSectionName, config), nsmgr);
                                // Only parents that pass the field condition are counted. For
                                // example, with SectionSequenceNum 2 and three parents where the
                                // first and third match, num becomes 1 at the first and 2 at the
                                // third, so the third parent supplies the value.
                                foreach (XmlNode pNode in parentNodeList)
                                {
                                    valueMatch = true;
                                    if (fieldRule.ConditionValue != "" && !EvaluateCondition(fieldRule, pNode, config, nsmgr)) // don't add values without match
                                        valueMatch = false;

                                    if (valueMatch == false)
                                        continue;

                                    num++;
                                    if (num == fieldRule.SectionSequenceNum)
                                    {
                                        XmlNode childNode = pNode.SelectSingleNode(GetXmlNamespaceName(elementName, config), nsmgr);
                                        // The search stops at the chosen position even when that
                                        // parent lacks the element, so a later parent is never
                                        // used as a substitute.
                                        if (childNode == null)
                                            break;

                                        newRow[fieldRule.TableFieldName] = childNode.InnerText;
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                // The field condition is checked against the row element itself,
                                // so an unmet condition leaves the cell empty while the row is
                                // still kept.
                                if (fieldRule.ConditionValue != "" && !EvaluateCondition(fieldRule, node, config, nsmgr)) // don't add values without match
                                    valueMatch = false;

                                if (valueMatch)
                                {
                                    XmlNode cNode = node.SelectSingleNode(GetXmlNamespaceName(fieldRule.SourceFieldName, config), nsmgr);
                                    if (cNode != null)
                                        newRow[fieldRule.TableFieldName] = cNode.InnerText;
                                }
                            }
                        } // end of foreach
                    }

                    // Conversion happens right after each table is built and is added at once,
                    // which is what lets the link table find the manhole and structure
                    // collections.
                    FeatureCollection<string> fc = TableToFeatureCollection(table, config);
                    _featureCollections.Add(fc);
                }
            }
            catch
            {
				return false;
            }

			return true;
		}

        /// <summary>
        /// Returns the text after the last "/", or the whole string when there is none. For
        /// example, "Geometrie/Geometriedaten/Knoten/Punkt/Rechtswert" gives "Rechtswert".
        /// </summary>
        private string GetNodeName(string fullName)
        {
            if (fullName.Contains("/"))
                return fullName.Substring(fullName.LastIndexOf("/") + 1);
            else
                return fullName;
        }

        /// <summary>
        /// Writes the isybau file.
        /// </summary>
        /// <param name="config">The configuration.</param>
        /// <returns>True if file was successfully processed else false</returns>
        public bool WriteIsybauFile(IsybauConfiguration config)
        {
            // Produces this nesting: Identifikation, holding Version and Datenkollektive;
            // Datenkollektive holds Datenstatus, Kennungen and Stammdatenkollektiv;
            // Stammdatenkollektiv holds one AbwassertechnischeAnlage per manhole, structure and
            // link feature, in that order.
            try
            {
                // Tab indentation only changes layout; element content is written as given.
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                settings.IndentChars = "\t";
                // The document is built in memory, and the file at this path is replaced only
                // once it is complete, so a failed write leaves an existing file as it was.
                MemoryStream stream = new MemoryStream();
                XmlWriter writer = XmlWriter.Create(stream, settings);
                writer.WriteStartDocument();
                // The root carries the configured namespace, and the matching xmlns attribute is
                // written explicitly on it.
                writer.WriteStartElement("Identifikation", config.XmlNamespace);
                writer.WriteAttributeString("xmlns", null, null, config.XmlNamespace);
                writer.WriteElementString("Version", "2006-10");

                writer.WriteStartElement("Datenkollektive");
                writer.WriteElementString("Datenstatus", "1");
                writer.WriteStartElement("Kennungen");
                writer.WriteStartElement("Kollektiv");
                writer.WriteElementString("Kennung", config.KennungID);
                writer.WriteElementString("Kollektivart", "1");
                writer.WriteEndElement();
                writer.WriteEndElement();

                writer.WriteStartElement("Stammdatenkollektiv");
                writer.WriteElementString("Kennung", config.KennungID);

                // The three table rules are addressed by position (0 manholes, 1 structures, 2
                // links), so any other count stops the write before the file is touched.
                if (config.TableRules.Count != 3)
                {
                    Log.Write("Error in configuration file. Unexpected number of tables");
                    return false;
                }

                // Node table
                FeatureCollection<string> fc = null;
                try
                {
                    // A missing table is not an error: fc stays null and that section is left out
                    // of the output. Only an exception while fetching stops the write.
                    if (Contains(config.TableRules[0].TableName))
                        fc = Get(config.TableRules[0].TableName).First();
                }
                catch (Exception ex)
                {
                    Log.Write("Error getting node table.\n");
                    Log.Write(ex.Message);
                    return false;
                }

                if (fc != null)
                {
                    // Field rules are sorted into elements by their source path. Rules with no "/"
                    // go directly under AbwassertechnischeAnlage, and "Knoten/Schacht/..." rules
                    // go into Schacht or its sub-elements. Rules on "Geometrie/..." paths match
                    // none of these filters; coordinates and levels come from the feature geometry
                    // and attributes instead.
                    foreach (Feature f in fc.Features)
                    {
                        writer.WriteStartElement("AbwassertechnischeAnlage");
                        foreach (FieldImportRule fieldRule in config.TableRules[0].FieldRules)
                        {
                            // The attribute key is derived the same way the read names columns,
                            // TargetFieldName or else the last path segment, so a file read with
                            // one configuration writes back with the same one. Empty values are
                            // left out.
                            string attName = fieldRule.TargetFieldName != "" ? fieldRule.TargetFieldName : GetNodeName(fieldRule.SourceFieldName);
                            if (!fieldRule.SourceFieldName.Contains("/")) // core write node
                            {
                                if (f.AttributeValues.ContainsKey(attName) && f.AttributeValues[attName].ToString() != "")
                                    writer.WriteElementString(fieldRule.SourceFieldName, f.AttributeValues[attName].ToString());
                            }
                        }
                        // Each loop below closes its own element, except that Schacht stays open
                        // until the extra end after Unterteil and Knoten closes after that.
                        writer.WriteStartElement("Knoten");
                        writer.WriteElementString("KnotenTyp", "0");

                        writer.WriteStartElement("Schacht");
                        foreach (FieldImportRule fieldRule in config.TableRules[0].FieldRules)
                        {
                            string attName = fieldRule.TargetFieldName != "" ? fieldRule.TargetFieldName : GetNodeName(fieldRule.SourceFieldName);
                            // Substring tests match anywhere in the path, so a Schacht field whose
                            // path mentions Abdeckung, Aufbau or Unterteil goes into that
                            // sub-element and not directly into Schacht.
                            if (fieldRule.SourceFieldName.StartsWith("Knoten/Schacht/") && !fieldRule.SourceFieldName.Contains("Abdeckung") && !fieldRule.SourceFieldName.Contains("Aufbau") && !fieldRule.SourceFieldName.Contains("Unterteil")) 
                            {
                                if (f.AttributeValues.ContainsKey(attName) && f.AttributeValues[attName].ToString() != "")
                                    writer.WriteElementString(GetNodeName(fieldRule.SourceFieldName), f.AttributeValues[attName].ToString());
                            }
                        }

                        // Abdeckung, Aufbau and Unterteil are written even when no field fills
                        // them, so each manhole always has these three elements, possibly empty.
                        writer.WriteStartElement("Abdeckung");
                        foreach (FieldImportRule fieldRule in config.TableRules[0].FieldRules)
                        {
                            string attName = fieldRule.TargetFieldName != "" ? fieldRule.TargetFieldName : GetNodeName(fieldRule.SourceFieldName);
                            if (fieldRule.SourceFieldName.StartsWith("Knoten/Schacht/") && fieldRule.SourceFieldName.Contains("Abdeckung"))
                            {
                                if (f.AttributeValues.ContainsKey(attName) && f.AttributeValues[attName].ToString() != "")
                                    writer.WriteElementString(GetNodeName(fieldRule.SourceFieldName), f.AttributeValues[attName].ToString());
                            }
                        }
                        writer.WriteEndElement();

                        writer.WriteStartElement("Aufbau");
                        foreach (FieldImportRule fieldRule in config.TableRules[0].FieldRules)
                        {
                            string attName = fieldRule.TargetFieldName != "" ? fieldRule.TargetFieldName : GetNodeName(fieldRule.SourceFieldName);
                            if (fieldRule.SourceFieldName.StartsWith("Knoten/Schacht/") && fieldRule.SourceFieldName.Contains("Aufbau"))
                            {
                                if (f.AttributeValues.ContainsKey(attName) && f.AttributeValues[attName].ToString() != "")
                                    writer.WriteElementString(GetNodeName(fieldRule.SourceFieldName), f.AttributeValues[attName].ToString());
                            }
                        }
                        writer.WriteEndElement();

                        writer.WriteStartElement("Unterteil");
                        foreach (FieldImportRule fieldRule in config.TableRules[0].FieldRules)
                        {
                            string attName = fieldRule.TargetFieldName != "" ? fieldRule.TargetFieldName : GetNodeName(fieldRule.SourceFieldName);
                            if (fieldRule.SourceFieldName.StartsWith("Knoten/Schacht/") && fieldRule.SourceFieldName.Contains("Unterteil"))
                            {
                                if (f.AttributeValues.ContainsKey(attName) && f.AttributeValues[attName].ToString() != "")
                                    writer.WriteElementString(GetNodeName(fieldRule.SourceFieldName), f.AttributeValues[attName].ToString());
                            }
                        }
                        writer.WriteEndElement();

                        writer.WriteEndElement();

                        writer.WriteEndElement();

                        writer.WriteStartElement("Geometrie");
                        writer.WriteStartElement("Geometriedaten");

                        // write node geometry
                        writer.WriteStartElement("Knoten");

                        writer.WriteStartElement("Punkt");
                        // Features in this table must carry Point geometry; any other geometry
                        // leaves geo null, the next line throws, and the outer catch returns
                        // false.
                        Point geo = f.Geometry as Point;
                        Position pos = (Position)geo.Coordinates;
                        // The numbers are written with the invariant culture, so the decimal
                        // separator is always '.', whatever the machine's settings.
                        writer.WriteElementString(GetNodeName("Geometrie/Geometriedaten/Knoten/Punkt/Rechtswert"), pos.X.ToString(CultureInfo.InvariantCulture));
                        writer.WriteElementString(GetNodeName("Geometrie/Geometriedaten/Knoten/Punkt/Hochwert"), pos.Y.ToString(CultureInfo.InvariantCulture));
                        // The level values are written with ToString on the stored object, not
                        // with the invariant culture, so a stored double would follow the current
                        // culture while the text read from a file stays as read.
                        if (f.AttributeValues.ContainsKey("InvertLevel"))
                            writer.WriteElementString(GetNodeName("Geometrie/Geometriedaten/Knoten/Punkt/Punkthoehe"), f.AttributeValues["InvertLevel"].ToString());
                        // The first point always carries InvertLevel under the SMP attribute.
                        writer.WriteElementString(GetNodeName("Geometrie/Geometriedaten/Knoten/Punkt/PunktattributAbwasser"), "SMP");
                        writer.WriteEndElement();

                        // A second point is written only when GroundLevel exists. It shares the
                        // same X and Y and is labelled DMP.
                        if (f.AttributeValues.ContainsKey("GroundLevel"))
                        {
                            writer.WriteStartElement("Punkt");
                            writer.WriteElementString(GetNodeName("Geometrie/Geometriedaten/Knoten/Punkt/Rechtswert"), pos.X.ToString(CultureInfo.InvariantCulture));
                            writer.WriteElementString(GetNodeName("Geometrie/Geometriedaten/Knoten/Punkt/Hochwert"), pos.Y.ToString(CultureInfo.InvariantCulture));
                            writer.WriteElementString(GetNodeName("Geometrie/Geometriedaten/Knoten/Punkt/Punkthoehe"), f.AttributeValues["GroundLevel"].ToString());
                            writer.WriteElementString(GetNodeName("Geometrie/Geometriedaten/Knoten/Punkt/PunktattributAbwasser"), "DMP");
                            writer.WriteEndElement();
                        }

                        // The four ends close Knoten, Geometriedaten, Geometrie and
                        // AbwassertechnischeAnlage, in that order.
                        writer.WriteEndElement();
                        writer.WriteEndElement();
                        writer.WriteEndElement();
                        writer.WriteEndElement();
                        // Flushing after each feature pushes the output to the stream as it goes.
                        // The document is still complete only after the final close.
                        writer.Flush();
                    }
                }

                // Structures table
                fc = null;
                try
                {
                    if (Contains(config.TableRules[1].TableName))
                        fc = Get(config.TableRules[1].TableName).First();
                }
                catch (Exception ex)
                {
                    Log.Write("Error getting structures table.\n");
                    Log.Write(ex.Message);
                    return false;
                }

                if (fc != null)
                {
                    foreach (Feature f in fc.Features)
                    {
                        writer.WriteStartElement("AbwassertechnischeAnlage");
                        foreach (FieldImportRule fieldRule in config.TableRules[1].FieldRules)
                        {
                            // Unlike the other two tables, core fields here use the full source
                            // name as the key when there is no target name. Since core paths
                            // contain no "/", this gives the same key as GetNodeName would.
                            string attName = fieldRule.TargetFieldName != "" ? fieldRule.TargetFieldName : fieldRule.SourceFieldName;
                            if (!fieldRule.SourceFieldName.Contains("/")) // core write node
                            {
                                if (f.AttributeValues.ContainsKey(attName) && f.AttributeValues[attName].ToString() != "")
                                    writer.WriteElementString(fieldRule.SourceFieldName, f.AttributeValues[attName].ToString());
                            }
                        }
                        writer.WriteStartElement("Knoten");
                        // Structures use the fixed type "2" and a Bauwerk element where manholes
                        // use "0" and Schacht; all "Knoten/Bauwerk/..." fields are written flat
                        // inside it.
                        writer.WriteElementString("KnotenTyp", "2");

                        writer.WriteStartElement("Bauwerk");
                        foreach (FieldImportRule fieldRule in config.TableRules[1].FieldRules)
                        {
                            string attName = fieldRule.TargetFieldName != "" ? fieldRule.TargetFieldName : GetNodeName(fieldRule.SourceFieldName);
                            if (fieldRule.SourceFieldName.StartsWith("Knoten/Bauwerk/"))
                            {
                                if (f.AttributeValues.ContainsKey(attName) && f.AttributeValues[attName].ToString() != "")
                                    writer.WriteElementString(GetNodeName(fieldRule.SourceFieldName), f.AttributeValues[attName].ToString());
                            }
                        }

                        writer.WriteEndElement();

                        writer.WriteEndElement();

                        writer.WriteStartElement("Geometrie");
                        writer.WriteStartElement("Geometriedaten");
                        writer.WriteStartElement("Knoten");
                        writer.WriteStartElement("Punkt");
                        Point geo = f.Geometry as Point;
                        Position pos = (Position)geo.Coordinates;
                        writer.WriteElementString(GetNodeName("Geometrie/Geometriedaten/Knoten/Punkt/Rechtswert"), pos.X.ToString(CultureInfo.InvariantCulture));
                        writer.WriteElementString(GetNodeName("Geometrie/Geometriedaten/Knoten/Punkt/Hochwert"), pos.Y.ToString(CultureInfo.InvariantCulture));
                        // Structure points are written without a PunktattributAbwasser label, and
                        // the second point again depends on GroundLevel.
                        if (f.AttributeValues.ContainsKey("InvertLevel"))
                            writer.WriteElementString(GetNodeName("Geometrie/Geometriedaten/Knoten/Punkt/Punkthoehe"), f.AttributeValues["InvertLevel"].ToString());
                        writer.WriteEndElement();

                        if (f.AttributeValues.ContainsKey("GroundLevel"))
                        {
                            writer.WriteStartElement("Punkt");
                            writer.WriteElementString(GetNodeName("Geometrie/Geometriedaten/Knoten/Punkt/Rechtswert"), pos.X.ToString(CultureInfo.InvariantCulture));
                            writer.WriteElementString(GetNodeName("Geometrie/Geometriedaten/Knoten/Punkt/Hochwert"), pos.Y.ToString(CultureInfo.InvariantCulture));
                            writer.WriteElementString(GetNodeName("Geometrie/Geometriedaten/Knoten/Punkt/Punkthoehe"), f.AttributeValues["GroundLevel"].ToString());
                            writer.WriteEndElement();
                        }

                        writer.WriteEndElement();
                        writer.WriteEndElement();
                        writer.WriteEndElement();
                        writer.WriteEndElement();
                        writer.Flush();
                    }
                }

                // Links
                fc = null;
                try
                {
                    if (Contains(config.TableRules[2].TableName))
                        fc = Get(config.TableRules[2].TableName).First();
                }
                catch (Exception ex)
                {
                    Log.Write("Error getting link table.\n");
                    Log.Write(ex.Message);
                    return false;
                }

                if (fc != null)
                {
                    foreach (Feature f in fc.Features)
                    {
                        // No Geometrie section is written for links. Their line geometry is not
                        // written back, and the ends appear only through whatever Kante fields are
                        // configured.
                        writer.WriteStartElement("AbwassertechnischeAnlage");
                        foreach (FieldImportRule fieldRule in config.TableRules[2].FieldRules)
                        {
                            string attName = fieldRule.TargetFieldName != "" ? fieldRule.TargetFieldName : GetNodeName(fieldRule.SourceFieldName);
                            if (!fieldRule.SourceFieldName.Contains("/")) // core write node
                            {
                                if (f.AttributeValues.ContainsKey(attName) && f.AttributeValues[attName].ToString() != "")
                                    writer.WriteElementString(GetNodeName(fieldRule.SourceFieldName), f.AttributeValues[attName].ToString());
                            }
                        }
                        writer.WriteStartElement("Kante");
                        writer.WriteElementString(GetNodeName("Kante/KantenTyp"), "0");

                        foreach (FieldImportRule fieldRule in config.TableRules[2].FieldRules)
                        {
                            string attName = fieldRule.TargetFieldName != "" ? fieldRule.TargetFieldName : GetNodeName(fieldRule.SourceFieldName);
                            // Kante fields whose path contains Profil or Haltung are held back for
                            // the two sub-elements below, which are always written, even when
                            // empty.
                            if (fieldRule.SourceFieldName.StartsWith("Kante/") && !fieldRule.SourceFieldName.Contains("Profil") && !fieldRule.SourceFieldName.Contains("Haltung"))
                            {
                                if (f.AttributeValues.ContainsKey(attName) && f.AttributeValues[attName].ToString() != "")
                                    writer.WriteElementString(GetNodeName(fieldRule.SourceFieldName), f.AttributeValues[attName].ToString());
                            }
                        }

                        writer.WriteStartElement("Profil");
                        foreach (FieldImportRule fieldRule in config.TableRules[2].FieldRules)
                        {
                            string attName = fieldRule.TargetFieldName != "" ? fieldRule.TargetFieldName : GetNodeName(fieldRule.SourceFieldName);
                            if (fieldRule.SourceFieldName.StartsWith("Kante/Profil/"))
                            {
                                if (f.AttributeValues.ContainsKey(attName) && f.AttributeValues[attName].ToString() != "")
                                    writer.WriteElementString(GetNodeName(fieldRule.SourceFieldName), f.AttributeValues[attName].ToString());
                            }
                        }
                        writer.WriteEndElement();

                        writer.WriteStartElement("Haltung");
                        foreach (FieldImportRule fieldRule in config.TableRules[2].FieldRules)
                        {
                            string attName = fieldRule.TargetFieldName != "" ? fieldRule.TargetFieldName : GetNodeName(fieldRule.SourceFieldName);
                            if (fieldRule.SourceFieldName.StartsWith("Kante/Haltung/"))
                            {
                                if (f.AttributeValues.ContainsKey(attName) && f.AttributeValues[attName].ToString() != "")
                                    writer.WriteElementString(GetNodeName(fieldRule.SourceFieldName), f.AttributeValues[attName].ToString());
                            }
                        }
                        writer.WriteEndElement();

                        // Closes Kante, then AbwassertechnischeAnlage.
                        writer.WriteEndElement();
                        writer.WriteEndElement();
                    }
                }

                // These three ends close Stammdatenkollektiv, Datenkollektive and the
                // Identifikation root.
                writer.WriteEndElement();
                writer.WriteEndElement();

                writer.WriteEndElement();

                writer.WriteEndDocument();

                writer.Flush();
                // Closing the writer completes the document in the stream before its bytes are
                // copied out to the file.
                writer.Close();
                File.WriteAllBytes(_xmlFileName, stream.ToArray());

            }
            catch (Exception ex)
            {
                Log.Write(ex.Message);
                return false;
            }

            return true;
        }
        /// <summary>
        /// Prefixes every path segment with the namespace separator. For example, with
        /// NamespaceSeparator "r:" and SectionSeparator "/", "Kante/Profil" becomes
        /// "r:Kante/r:Profil", which resolves through the prefix registered in ReadIsybauFile.
        /// </summary>
        private string GetXmlNamespaceName(string sectionName, IsybauConfiguration config)
        {
            return config.NamespaceSeparator + sectionName.Replace(config.SectionSeparator, "/" + config.NamespaceSeparator);
        }

        /// <summary>
        /// True only when the condition element exists under the row node and its text equals the
        /// rule's value exactly, with case and whitespace counting. A missing element always gives
        /// false.
        /// </summary>
        private bool EvaluateCondition(TableImportRule tableRule, XmlNode rowNode, IsybauConfiguration config, XmlNamespaceManager nsmgr)
        {
            XmlNode cNode = rowNode.SelectSingleNode(GetXmlNamespaceName(tableRule.ConditionField, config), nsmgr);
            if (cNode != null && cNode.InnerText == tableRule.ConditionValue)
                return true;

            return false;
        }

        /// <summary>
        /// Same test as the table overload, using the field rule's condition field and value; it is
        /// applied to the row element or to a repeated parent section.
        /// </summary>
        private bool EvaluateCondition(FieldImportRule fieldRule, XmlNode rowNode, IsybauConfiguration config, XmlNamespaceManager nsmgr)
        {
            XmlNode cNode = rowNode.SelectSingleNode(GetXmlNamespaceName(fieldRule.ConditionField, config), nsmgr);
            if (cNode != null && cNode.InnerText == fieldRule.ConditionValue)
                return true;

            return false;
        }

        /// <summary>
        /// Returns the first rule with this source name. An empty condition accepts any
        /// ConditionValue; otherwise the value must match. For example, with two Punkthoehe rules
        /// conditioned "SMP" and "DMP", passing "DMP" selects the second.
        /// </summary>
        private FieldImportRule GetImportRuleBySourceName(TableImportRule tableRule, string sourceName, string condition = "")
        {
            foreach (FieldImportRule fieldRule in tableRule.FieldRules)
            {
                if (fieldRule.SourceFieldName == sourceName)
                {
                    if (condition == "" || fieldRule.ConditionValue == condition)
                        return fieldRule;
                }
            }
            return null;
        }

        private FeatureCollection<string> TableToFeatureCollection(DataTable table, IsybauConfiguration config)
        {
            // Id and name are both the table name, which is what GetFeatureCollection and the Get
            // overloads later match against.
            FeatureCollection<string> fc = new FeatureCollection<string>(table.TableName, table.TableName);
            foreach (DataColumn col in table.Columns)
            {
                // Columns are strings with the DataTable default MaxLength of -1, so the copied
                // attributes keep that type and length.
                GIS.Attribute att = new GIS.Attribute(col.ColumnName, col.DataType, col.MaxLength);
                fc.Attributes.Add(att);
            }

            // add some bonus fields
            Dictionary<string, string> nameMap = new Dictionary<string, string>();
            // Which extra attributes are added depends on which rule the table name matches; the
            // name map records, for each one, the column whose value it copies. Two extras drawn
            // from the same column would make Dictionary.Add throw and end the read with false.
            if (table.TableName == config.TableRules[0].TableName) // manholes
            {
                FieldImportRule fieldRule = GetImportRuleBySourceName(config.TableRules[0], "Objektbezeichnung", "");
                if (fieldRule != null) // use object ID
                {
                    fc.Attributes.Add(new GIS.Attribute("MUID", typeof(string), 40));
                    nameMap.Add(fieldRule.TableFieldName, "MUID");
                }
                // TypeNo is added without condition for manholes and structures; its value is set
                // per feature below.
                fc.Attributes.Add(new GIS.Attribute("TypeNo", typeof(int), 4));
                fieldRule = GetImportRuleBySourceName(config.TableRules[0], "Entwaesserungsart", "");
                if (fieldRule != null)
                {
                    fc.Attributes.Add(new GIS.Attribute("NetTypeNo", typeof(int), 4));
                    nameMap.Add(fieldRule.TableFieldName, "NetTypeNo");
                }
                fieldRule = GetImportRuleBySourceName(config.TableRules[0], "Kommentar", "");
                if (fieldRule != null)
                {
                    fc.Attributes.Add(new GIS.Attribute("Description", typeof(string), 255));
                    nameMap.Add(fieldRule.TableFieldName, "Description");
                }

                // Coordinates and levels are taken from the rules whose condition is "SMP", and
                // GroundLevel from the "DMP" Punkthoehe rule. The values stay text, even though
                // the attributes are declared as double.
                fieldRule = GetImportRuleBySourceName(config.TableRules[0], "Geometrie/Geometriedaten/Knoten/Punkt/Rechtswert", "SMP");
                if (fieldRule != null)
                {
                    fc.Attributes.Add(new GIS.Attribute("X", typeof(double), 8));
                    nameMap.Add(fieldRule.TableFieldName, "X");
                }

                fieldRule = GetImportRuleBySourceName(config.TableRules[0], "Geometrie/Geometriedaten/Knoten/Punkt/Hochwert", "SMP");
                if (fieldRule != null)
                {
                    fc.Attributes.Add(new GIS.Attribute("Y", typeof(double), 8));
                    nameMap.Add(fieldRule.TableFieldName, "Y");
                }
                fieldRule = GetImportRuleBySourceName(config.TableRules[0], "Geometrie/Geometriedaten/Knoten/Punkt/Punkthoehe", "SMP");
                if (fieldRule != null)
                {
                    fc.Attributes.Add(new GIS.Attribute("InvertLevel", typeof(double), 8));
                    nameMap.Add(fieldRule.TableFieldName, "InvertLevel");
                }
                fieldRule = GetImportRuleBySourceName(config.TableRules[0], "Geometrie/Geometriedaten/Knoten/Punkt/Punkthoehe", "DMP");
                if (fieldRule != null)
                {
                    fc.Attributes.Add(new GIS.Attribute("GroundLevel", typeof(double), 8));
                    nameMap.Add(fieldRule.TableFieldName, "GroundLevel");
                }
            }
            else if (table.TableName == config.TableRules[1].TableName) // structures
            {
                FieldImportRule fieldRule = GetImportRuleBySourceName(config.TableRules[1], "Objektbezeichnung", "");
                if (fieldRule != null)
                {
                    fc.Attributes.Add(new GIS.Attribute("MUID", typeof(string), 40));
                    nameMap.Add(fieldRule.TableFieldName, "MUID");
                }
                fc.Attributes.Add(new GIS.Attribute("TypeNo", typeof(int), 4));
                fieldRule = GetImportRuleBySourceName(config.TableRules[1], "Entwaesserungsart", "");
                if (fieldRule != null)
                {
                    fc.Attributes.Add(new GIS.Attribute("NetTypeNo", typeof(int), 4));
                    nameMap.Add(fieldRule.TableFieldName, "NetTypeNo");
                }
                fieldRule = GetImportRuleBySourceName(config.TableRules[1], "Kommentar", "");
                if (fieldRule != null)
                {
                    fc.Attributes.Add(new GIS.Attribute("Description", typeof(string), 255));
                    nameMap.Add(fieldRule.TableFieldName, "Description");
                }

                // Structure coordinates use the first rule with this source name, whatever its
                // condition, and no level attributes are added for structures.
                fieldRule = GetImportRuleBySourceName(config.TableRules[1], "Geometrie/Geometriedaten/Knoten/Punkt/Rechtswert", "");
                if (fieldRule != null)
                {
                    fc.Attributes.Add(new GIS.Attribute("X", typeof(double), 8));
                    nameMap.Add(fieldRule.TableFieldName, "X");
                }

                fieldRule = GetImportRuleBySourceName(config.TableRules[1], "Geometrie/Geometriedaten/Knoten/Punkt/Hochwert", "");
                if (fieldRule != null)
                {
                    fc.Attributes.Add(new GIS.Attribute("Y", typeof(double), 8));
                    nameMap.Add(fieldRule.TableFieldName, "Y");
                }
            }
            else // links
            {
                FieldImportRule fieldRule = GetImportRuleBySourceName(config.TableRules[2], "Objektbezeichnung", "");
                if (fieldRule != null)
                {
                    fc.Attributes.Add(new GIS.Attribute("MUID", typeof(string), 40));
                    nameMap.Add(fieldRule.TableFieldName, "MUID");
                }

                fieldRule = GetImportRuleBySourceName(config.TableRules[2], "Entwaesserungsart", "");
                if (fieldRule != null)
                {
                    fc.Attributes.Add(new GIS.Attribute("NetTypeNo", typeof(int), 4));
                    nameMap.Add(fieldRule.TableFieldName, "NetTypeNo");
                }

                fieldRule = GetImportRuleBySourceName(config.TableRules[2], "Kommentar", "");
                if (fieldRule != null)
                {
                    fc.Attributes.Add(new GIS.Attribute("Description", typeof(string), 255));
                    nameMap.Add(fieldRule.TableFieldName, "Description");
                }

                // The node ids at both ends are copied into private attributes beside their
                // original columns.
                fieldRule = GetImportRuleBySourceName(config.TableRules[2], "Kante/KnotenZulauf", "");
                if (fieldRule != null)
                {
                    fc.Attributes.Add(new GIS.Attribute("_FromNodeID", typeof(string), 8));
                    nameMap.Add(fieldRule.TableFieldName, "_FromNodeID");
                }

                fieldRule = GetImportRuleBySourceName(config.TableRules[2], "Kante/KnotenAblauf", "");
                if (fieldRule != null)
                {
                    fc.Attributes.Add(new GIS.Attribute("_ToNodeID", typeof(string), 8));
                    nameMap.Add(fieldRule.TableFieldName, "_ToNodeID");
                }

                fieldRule = GetImportRuleBySourceName(config.TableRules[2], "Kante/SohlhoeheZulauf", "");
                if (fieldRule != null)
                {
                    fc.Attributes.Add(new GIS.Attribute("UpLevel", typeof(double), 8));
                    nameMap.Add(fieldRule.TableFieldName, "UpLevel");
                }

                fieldRule = GetImportRuleBySourceName(config.TableRules[2], "Kante/SohlhoeheAblauf", "");
                if (fieldRule != null)
                {
                    fc.Attributes.Add(new GIS.Attribute("DwLevel", typeof(double), 8));
                    nameMap.Add(fieldRule.TableFieldName, "DwLevel");
                }

                fieldRule = GetImportRuleBySourceName(config.TableRules[2], "Kante/Profil/Profilhoehe", "");
                if (fieldRule != null)
                {
                    fc.Attributes.Add(new GIS.Attribute("Diameter", typeof(double), 8));
                    nameMap.Add(fieldRule.TableFieldName, "Diameter");
                }
            }

            // features
            foreach (DataRow row in table.Rows)
            {
                IGeometry geo = null;
                // GeometryField1 and GeometryField2 name the columns holding X and Y as text,
                // parsed with the invariant culture. An empty cell is DBNull, so the cast throws
                // and the read returns false.
                if (table.TableName == config.TableRules[0].TableName)
                    geo = new Point(new Position(double.Parse((string)row[config.TableRules[0].GeometryField1], CultureInfo.InvariantCulture), double.Parse((string)row[config.TableRules[0].GeometryField2], CultureInfo.InvariantCulture)));
                else if (table.TableName == config.TableRules[1].TableName)
                    geo = new Point(new Position(double.Parse((string)row[config.TableRules[1].GeometryField1], CultureInfo.InvariantCulture), double.Parse((string)row[config.TableRules[1].GeometryField2], CultureInfo.InvariantCulture)));
                else
                {
                    // links - try to get upstream and downstream nodes from feature collection
                    string nodeIdFrom = (string)row[config.TableRules[2].GeometryField1];
                    // Looking up positions needs the manhole collection already stored under the
                    // first rule's name, and its features need the IDField and geometry columns.
                    string nodeIdTo = (string)row[config.TableRules[2].GeometryField2];
                    Position posFrom = null;
                    Position posTo = null;
                    // Every feature is checked, so when an id appears more than once, the last
                    // matching feature supplies the position.
                    foreach (Feature feature in GetFeatureCollection(config.TableRules[0].TableName).Features)
                    {
                        if ((string)feature.AttributeValues[config.TableRules[0].IDField] == nodeIdFrom)
                            posFrom = new Position(double.Parse((string)feature.AttributeValues[config.TableRules[0].GeometryField1], CultureInfo.InvariantCulture), double.Parse((string)feature.AttributeValues[config.TableRules[0].GeometryField2], CultureInfo.InvariantCulture));
                        if ((string)feature.AttributeValues[config.TableRules[0].IDField] == nodeIdTo)
                            posTo = new Position(double.Parse((string)feature.AttributeValues[config.TableRules[0].GeometryField1], CultureInfo.InvariantCulture), double.Parse((string)feature.AttributeValues[config.TableRules[0].GeometryField2], CultureInfo.InvariantCulture));
                    }

                    // The structures are searched when either end is still missing. A match there
                    // replaces any position already found for that end.
                    if (posFrom == null || posTo == null) // no luck, search structures
                    {
                        foreach (Feature feature in GetFeatureCollection(config.TableRules[1].TableName).Features)
                        {
                            if ((string)feature.AttributeValues[config.TableRules[1].IDField] == nodeIdFrom)
                                posFrom = new Position(double.Parse((string)feature.AttributeValues[config.TableRules[1].GeometryField1], CultureInfo.InvariantCulture), double.Parse((string)feature.AttributeValues[config.TableRules[1].GeometryField2], CultureInfo.InvariantCulture));
                            if ((string)feature.AttributeValues[config.TableRules[1].IDField] == nodeIdTo)
                                posTo = new Position(double.Parse((string)feature.AttributeValues[config.TableRules[1].GeometryField1], CultureInfo.InvariantCulture), double.Parse((string)feature.AttributeValues[config.TableRules[1].GeometryField2], CultureInfo.InvariantCulture));
                        }
                    }

                    // The line always has exactly two positions, from the upstream end to the
                    // downstream end.
                    LineString ls = new LineString();
                    ((List<Position>)ls.Coordinates).Add(posFrom);
                    ((List<Position>)ls.Coordinates).Add(posTo);
                    geo = ls;
                }

                Feature f = new Feature(geo);
                // Every column is copied under its own name first; the name map then adds extra
                // copies, so a value such as the object name appears both under its column name
                // and as MUID.
                foreach (DataColumn col in table.Columns)
                {
                    f.AttributeValues[col.ColumnName] = row[col.ColumnName];
                }

                foreach (KeyValuePair<string, string> nameMapItem in nameMap)
                {
                    // NetTypeNo is the only mapped value that gets translated. "KS", "DS" or "GS"
                    // give 1, "KM", "DM" or "GM" give 3, and an empty cell or any other code keeps
                    // 2, so "KR" gives 2.
                    if (nameMapItem.Value == "NetTypeNo")
                    {
                        int value = 2; // 2 is misc
                        if (row[nameMapItem.Key] != DBNull.Value)
                        {
                            if ((string)row[nameMapItem.Key] == "KS" || (string) row[nameMapItem.Key] == "DS" || (string) row[nameMapItem.Key] == "GS")
                                value = 1; // 1 is sanitary
                            else if ((string)row[nameMapItem.Key] == "KM" || (string)row[nameMapItem.Key] == "DM" || (string)row[nameMapItem.Key] == "GM")
                                value = 3; // 3 is combined
                        }
                        f.AttributeValues[nameMapItem.Value] = value;
                    }
                    else
                        f.AttributeValues[nameMapItem.Value] = f.AttributeValues[nameMapItem.Key];
                }

                // Link features get no TypeNo, which matches the link branch above not declaring
                // one.
                if (table.TableName == config.TableRules[0].TableName)
                    f.AttributeValues["TypeNo"] = 1;
                else if (table.TableName == config.TableRules[1].TableName)
                    f.AttributeValues["TypeNo"] = 2;

                fc.Features.Add(f);
            }

            return fc;
        }
        #region IRepository implementation
        /// <summary>
        /// Gets the discrete item with the specified id.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="filter"></param>
        /// <param name="associations"></param>
        /// <returns>an item</returns>
        public override Maybe<FeatureCollection<string>> Get(string id, IEnumerable<QueryCondition> filter, bool associations)
        {
            // don't care about filter
            return new Maybe<FeatureCollection<string>>(GetFeatureCollection(id));
        }

        /// <summary>
        /// Gets the discrete item with the specified id.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="associations"></param>
        /// <returns>an item</returns>
        public override Maybe<FeatureCollection<string>> Get(string id, bool associations)
        {
            // The associations flag is ignored. When no collection has this id, the Maybe wraps
            // null.
            return new Maybe<FeatureCollection<string>>(GetFeatureCollection(id));
        }

        /// <summary>
        /// Gets all discrete items.
        /// </summary>
        /// <returns>a list of items</returns>
        public override IEnumerable<FeatureCollection<string>> GetAll()
        {
            // The live list is returned, so a caller that changes it changes the repository's
            // collections.
            return _featureCollections;
        }


        /// <summary>
        /// Sets the list of featureCollections.
        /// </summary>
        /// <param name="featureCollectionList"></param>
        public void Set(IEnumerable<FeatureCollection<string>> featureCollectionList)
        {
            // The argument must be a List, or the cast throws. It is kept by reference, not
            // copied, and replaces whatever a previous read loaded.
            _featureCollections = (List<FeatureCollection<string>>)featureCollectionList;
        }
        #endregion
    }
}

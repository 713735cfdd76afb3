/*
 * Loads import rules from a PFS configuration file into a list of TableImportRule objects, each
 * holding its own FieldImportRule entries. The constructor only stores the file name, so
 * ReadConfigFile must run before TableRules, SectionSeparator or XmlNamespace hold anything from
 * the file. Reading takes the first root section and two global settings from it. Every subsection
 * of it then becomes one table rule, whose own first subsection lists Field keywords.
 */
using System;
using System.Collections.Generic;
using LANNOLOR.PFS;

namespace LANNOLOR.Services.Provider.AmeliaXML
{
    public class IsybauConfiguration
    {
        private string _configFileName;
        private string _sectionSeparator;
        private string _xmlNamespace;
        private List<TableImportRule> _tableRules;
        private string _kennungID;

        public string KennungID
        {
            get { return _kennungID; }
            set { _kennungID = value; }
        }

        public List<TableImportRule> TableRules
        {
            get { return _tableRules; }
        }

        public string SectionSeparator
        {
            get { return _sectionSeparator; }
        }

        /// <summary>
        /// Returns "r:" unless XmlNamespace is exactly the empty string. Before ReadConfigFile runs
        /// the field is null, which is not equal to "", so it also returns "r:".
        /// </summary>
        public string NamespaceSeparator
        {
            get
            {
                if (_xmlNamespace != "")
                    return "r:";
                return "";
            }
        }

        public string XmlNamespace
        {
            get { return _xmlNamespace; }
        }

        public IsybauConfiguration(string configFileName)
        {
            if (configFileName == null)
                throw new ArgumentNullException("Invalid file name");
            _configFileName = configFileName;
            _tableRules = new List<TableImportRule>();
        }

        /// <summary>
        /// Returns false on any exception and true otherwise. Rules appended before a failure
        /// remain in TableRules, and each call appends to the existing list instead of replacing
        /// it.
        /// </summary>
        public bool ReadConfigFile()
        {
            IntPtr pfsFile=IntPtr.Zero;
            try
            {
                pfsFile = PFSDllWrapper.pfsLoadFile(_configFileName, true);
                IntPtr rootSection = PFSDllWrapper.pfsGetRoot(pfsFile);

                //Read config file. Read Section sheets first.
                IntPtr ruleSheet = PFSDllWrapper.pfsSectionByNum(rootSection, 1);
                // The subsection count of the rule sheet is the number of table rules.
                // SectionSeparator and XmlNamespace come from the first parameter of keywords on
                // the sheet itself.
                int noTableRules = PFSDllWrapper.pfsGetNoSections(ruleSheet);
                IntPtr keyword = PFSDllWrapper.pfsKeywordByNameNum(ruleSheet, "SectionSeparator", 1);
                IntPtr param = PFSDllWrapper.pfsParamByNum(keyword, 1);
                _sectionSeparator = PFSDllWrapper.pfsGetString(param);
                keyword = PFSDllWrapper.pfsKeywordByNameNum(ruleSheet, "XmlNamespace", 1);
                param = PFSDllWrapper.pfsParamByNum(keyword, 1);
                _xmlNamespace = PFSDllWrapper.pfsGetString(param);
                for (int i = 1; i <= noTableRules; i++)
                {
                    IntPtr tableRuleSheet = PFSDllWrapper.pfsSectionByNum(ruleSheet, i);
                    keyword = PFSDllWrapper.pfsKeywordByNameNum(tableRuleSheet, "Section", 1);
                    param = PFSDllWrapper.pfsParamByNum(keyword, 1);
                    string tableName = PFSDllWrapper.pfsGetString(param);
                    // The Row keyword carries three parameters in fixed order: the XML section
                    // name, then the table-level condition field and value.
                    keyword = PFSDllWrapper.pfsKeywordByNameNum(tableRuleSheet, "Row", 1);
                    param = PFSDllWrapper.pfsParamByNum(keyword, 1);
                    string xmlFileSectionName = PFSDllWrapper.pfsGetString(param);
                    param = PFSDllWrapper.pfsParamByNum(keyword, 2);
                    string conditionField = PFSDllWrapper.pfsGetString(param);
                    param = PFSDllWrapper.pfsParamByNum(keyword, 3);
                    string conditionValue = PFSDllWrapper.pfsGetString(param);
                    keyword = PFSDllWrapper.pfsKeywordByNameNum(tableRuleSheet, "ID", 1);
                    param = PFSDllWrapper.pfsParamByNum(keyword, 1);
                    string idField = PFSDllWrapper.pfsGetString(param);
                    keyword = PFSDllWrapper.pfsKeywordByNameNum(tableRuleSheet, "Geometry1", 1);
                    param = PFSDllWrapper.pfsParamByNum(keyword, 1);
                    string geometryField1 = PFSDllWrapper.pfsGetString(param);
                    keyword = PFSDllWrapper.pfsKeywordByNameNum(tableRuleSheet, "Geometry2", 1);
                    param = PFSDllWrapper.pfsParamByNum(keyword, 1);
                    string geometryField2 = PFSDllWrapper.pfsGetString(param);

                    // The rule is added before its field rules are read. The list holds this same
                    // object, so fields added below still appear on it.
                    TableImportRule tableRule = new TableImportRule(tableName, xmlFileSectionName, conditionField, conditionValue, idField, geometryField1, geometryField2);
                    _tableRules.Add(tableRule);
                    // Field keywords are read from the first subsection of the table section, by
                    // name and running number 1 to the keyword count.
                    IntPtr fieldRuleSheet = PFSDllWrapper.pfsSectionByNum(tableRuleSheet, 1);
                    int noFields = PFSDllWrapper.pfsGetNoKeywords(fieldRuleSheet);

                    for (int ii = 1; ii <= noFields; ii++)
                    {
                        keyword = PFSDllWrapper.pfsKeywordByNameNum(fieldRuleSheet, "Field", ii);
                        int noParams = PFSDllWrapper.pfsGetNoParams(keyword);
                        string tableFieldName = "";
                        int sectionSequenceNum = -1;
                        // These variables still hold the table's Row values or the previous
                        // field's. Without the reset, a field with fewer parameters would inherit
                        // them.
                        conditionField = "";
                        conditionValue = "";
                        param = PFSDllWrapper.pfsParamByNum(keyword, 1);
                        string sourceField = PFSDllWrapper.pfsGetString(param);
                        // Parameters 2 to 5 are optional and read in order. For example, a keyword
                        // with 3 parameters sets the condition pair, leaves the table field empty
                        // and keeps the sequence number at -1.
                        if (noParams > 1)
                        {
                            param = PFSDllWrapper.pfsParamByNum(keyword, 2);
                            conditionField = PFSDllWrapper.pfsGetString(param);
                        }
                        if (noParams > 2)
                        {
                            param = PFSDllWrapper.pfsParamByNum(keyword, 3);
                            conditionValue = PFSDllWrapper.pfsGetString(param);
                        }
                        if (noParams > 3)
                        {
                            param = PFSDllWrapper.pfsParamByNum(keyword, 4);
                            tableFieldName = PFSDllWrapper.pfsGetString(param);
                        }
                        if (noParams > 4)
                        {
                            param = PFSDllWrapper.pfsParamByNum(keyword, 5);
                            sectionSequenceNum = PFSDllWrapper.pfsGetInt(param);
                        }
                        // tableFieldName is passed as AddFieldRule's targetFieldName and ends up
                        // in FieldImportRule.TargetFieldName.
                        tableRule.AddFieldRule(sourceField, conditionField, conditionValue, tableFieldName, sectionSequenceNum);

                    }
                }
            }
            catch
            {
                return false;
            }
            finally
            {
                // Only a handle returned by pfsLoadFile is closed. If loading threw, pfsFile is
                // still IntPtr.Zero.
                if (pfsFile!=IntPtr.Zero)
                    PFSDllWrapper.pfsClose(ref pfsFile);
            }
            return true;
        }
    }
}

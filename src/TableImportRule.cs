/*
 * Describes how one configured table is imported: its name, the XML section it reads, a row
 * condition, an ID field, two geometry fields and an ordered list of field rules. Apart from that
 * list, all values are fixed by the constructor, and the list grows only through AddFieldRule or
 * through callers of FieldRules.
 */
using System.Collections.Generic;

namespace LANNOLOR.Services.Provider.AmeliaXML
{
    public class TableImportRule
    {
        private string _tableName;
        private string _xmlFileSectionName;
        private string _conditionField;
        private string _conditionValue;
        /// <summary>
        /// Created empty in the constructor. FieldRules returns this same list, so callers see and
        /// can change it directly.
        /// </summary>
        private List<FieldImportRule> _fieldRules;
        private string _idField;
        private string _geometryField1;
        private string _geometryField2;

        public List<FieldImportRule> FieldRules
        {
            get { return _fieldRules; }
        }

        public string TableName
        {
            get { return _tableName; }
        }

        public string XmlFileSectionName
        {
            get { return _xmlFileSectionName; }
        }

        public string ConditionField
        {
            get { return _conditionField; }
        }

        public string ConditionValue
        {
            get { return _conditionValue; }
        }

        public string IDField
        {
            get { return _idField; }
        }

        public string GeometryField1
        {
            get { return _geometryField1; }
        }

        public string GeometryField2
        {
            get { return _geometryField2; }
        }

        public TableImportRule(string tableName, string xmlFileSectionName, string conditionField, string conditionValue, string idField, string geometryField1, string geometryField2)
        {
            _tableName = tableName;
            _xmlFileSectionName = xmlFileSectionName;
            _conditionField = conditionField;
            _conditionValue = conditionValue;
            _idField = idField;
            _geometryField1 = geometryField1;
            _geometryField2 = geometryField2;
            _fieldRules = new List<FieldImportRule>();
        }

        /// <summary>
        /// The parameter order differs from the FieldImportRule constructor: here the condition
        /// pair comes before targetFieldName, and the values are reordered when forwarded. Rules
        /// are appended in call order with no duplicate check.
        /// </summary>
        public void AddFieldRule(string sourceFieldName, string conditionField, string conditionValue, string targetFieldName, int sectionSequenceNum)
        {
            FieldImportRule rule = new FieldImportRule(sourceFieldName, targetFieldName, conditionField, conditionValue, sectionSequenceNum);
            _fieldRules.Add(rule);
        }
    }
}

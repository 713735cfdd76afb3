/*
 * Holds one field mapping read from a Field keyword of the configuration: the source field, the
 * name it is stored under, an optional condition field and value, and a section sequence number.
 * TableImportRule.AddFieldRule builds instances, and every value except TableFieldName is fixed by
 * the constructor.
 */
namespace LANNOLOR.Services.Provider.AmeliaXML
{
    public class FieldImportRule
    {
        private string _sourceFieldName;
        private string _targetFieldName;
        private string _conditionField;
        private string _conditionValue;
        /// <summary>
        /// Set to -1 by ReadConfigFile when the Field keyword has fewer than five parameters.
        /// </summary>
        private int _sectionSequenceNum;
        /// <summary>
        /// Stays null unless assigned through the property, since the constructor never fills it.
        /// </summary>
        private string _tableFieldName = null;

        public string SourceFieldName
        {
            get { return _sourceFieldName; }
        }

        public string TargetFieldName
        {
            get { return _targetFieldName; }
        }

        public string TableFieldName
        {
            get { return _tableFieldName; }
            set { _tableFieldName = value; }
        }

        public string ConditionField
        {
            get { return _conditionField; }
        }

        public string ConditionValue
        {
            get { return _conditionValue; }
        }

        public int SectionSequenceNum
        {
            get { return _sectionSequenceNum; }
        }

        public FieldImportRule(string sourceFieldName, string targetFieldName, string conditionField, string conditionValue, int sectionSequenceNum)
        {
            _sourceFieldName = sourceFieldName;
            _targetFieldName = targetFieldName;
            _conditionField = conditionField;
            _conditionValue = conditionValue;
            _sectionSequenceNum = sectionSequenceNum;
        }
    }
}

/*
 * Checks that reading the rules file copied next to the test binaries fills in the separators, the
 * XML namespace and three table rules with their field rules. It also checks that a missing
 * keyword or a missing file makes ReadConfigFile return false rather than throw.
 */
using System.IO;
using LANNOLOR.Services.Provider.AmeliaXML;
using Xunit;

namespace LANNOLOR.Services.Provider.AmeliaXML.Tests
{
    public class IsybauConfigurationTests
    {
        private static readonly string ShippedConfig = Path.Combine(System.AppContext.BaseDirectory, "Isybau.pfs");

        [Fact]
        public void ReadConfigFile_LoadsTheShippedRules()
        {
            IsybauConfiguration config = new IsybauConfiguration(ShippedConfig);

            Assert.True(config.ReadConfigFile());
            Assert.Equal("/", config.SectionSeparator);
            Assert.Equal("http://www.ofd-hannover.la.niedersachsen.de/isybau/", config.XmlNamespace);
            Assert.Equal("r:", config.NamespaceSeparator);
            // Table rules keep the file's order: manholes, then structures, then links.
            Assert.Equal(new[] { "Manholes", "Structures", "Links" }, config.TableRules.ConvertAll(t => t.TableName));

            TableImportRule manholes = config.TableRules[0];
            Assert.Equal("Identifikation/Datenkollektive/Stammdatenkollektiv/AbwassertechnischeAnlage", manholes.XmlFileSectionName);
            Assert.Equal("Knoten/KnotenTyp", manholes.ConditionField);
            // Condition values come back as strings, so the node type is compared as "0" and not
            // as a number.
            Assert.Equal("0", manholes.ConditionValue);
            Assert.Equal("Objektbezeichnung", manholes.IDField);
            Assert.Equal("SMPRechtswert", manholes.GeometryField1);
            Assert.Equal("SMPHochwert", manholes.GeometryField2);
            Assert.Equal("2", config.TableRules[1].ConditionValue);
            Assert.Equal("Kante/KantenTyp", config.TableRules[2].ConditionField);
            Assert.Equal("KnotenAblauf", config.TableRules[2].GeometryField2);

            Assert.Equal(11, manholes.FieldRules.Count);
            FieldImportRule plain = manholes.FieldRules[0];
            Assert.Equal("Objektbezeichnung", plain.SourceFieldName);
            // A field rule with no condition or target keeps empty strings and a sequence number
            // of -1, as the first manhole rule shows.
            Assert.Equal("", plain.ConditionField);
            Assert.Equal("", plain.ConditionValue);
            Assert.Equal("", plain.TargetFieldName);
            Assert.Equal(-1, plain.SectionSequenceNum);
            // The eleventh manhole rule reads the point height only from the section whose
            // attribute is DMP. It stores the value under its own target name and uses sequence
            // number 1.
            FieldImportRule ground = manholes.FieldRules[10];
            Assert.Equal("Geometrie/Geometriedaten/Knoten/Punkt/Punkthoehe", ground.SourceFieldName);
            Assert.Equal("PunktattributAbwasser", ground.ConditionField);
            Assert.Equal("DMP", ground.ConditionValue);
            Assert.Equal("DMPPunkthoehe", ground.TargetFieldName);
            Assert.Equal(1, ground.SectionSequenceNum);
            Assert.Equal("Kante/Haltung/DMPLaenge", config.TableRules[2].FieldRules[8].SourceFieldName);
        }

        [Fact]
        public void ReadConfigFile_IsFalse_WhenAKeywordOrTheFileIsMissing()
        {
            string config = Path.GetTempFileName();
            try
            {
                string[] lines = File.ReadAllLines(ShippedConfig);
                // Removing the single line that sets the second geometry keyword leaves the rules
                // incomplete, and reading must then give false.
                File.WriteAllLines(config, System.Array.FindAll(lines, l => !l.Contains("Geometry2 = 'Hochwert'")));

                Assert.False(new IsybauConfiguration(config).ReadConfigFile());
                // A path that does not exist must also give false, not an exception.
                Assert.False(new IsybauConfiguration(config + ".missing").ReadConfigFile());
            }
            finally
            {
                File.Delete(config);
            }
        }
    }
}

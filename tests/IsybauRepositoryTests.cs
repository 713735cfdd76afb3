/*
 * Exercises the repository against the shipped rules and a sample network file. It covers the
 * import of manholes, structures and links with their attributes and coordinates, lookups by table
 * name, export followed by re-import, and failure on bad input or incomplete rules. The helpers
 * load the rules, import a file while asserting success, find a feature by its MUID and read a
 * point's position. Several steps run under a culture whose decimal separator is a comma, to show
 * that numbers in the XML are read and written with a dot whatever the current culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using LANNOLOR.Services.GIS;
using LANNOLOR.Services.Provider.AmeliaXML;
using Xunit;

namespace LANNOLOR.Services.Provider.AmeliaXML.Tests
{
    public class IsybauRepositoryTests
    {
        private static readonly string ShippedConfig = Path.Combine(AppContext.BaseDirectory, "Isybau.pfs");
        private static readonly string Sample = Path.Combine(AppContext.BaseDirectory, "network.xml");

        private static IsybauConfiguration LoadConfig()
        {
            IsybauConfiguration config = new IsybauConfiguration(ShippedConfig);
            Assert.True(config.ReadConfigFile());
            return config;
        }

        private static IsybauRepository Import(string file, IsybauConfiguration config)
        {
            IsybauRepository repository = new IsybauRepository(file);
            Assert.True(repository.ReadIsybauFile(config));
            return repository;
        }

        private static Feature Find(IsybauRepository repository, string table, string muid)
        {
            // Single throws unless exactly one feature in the table has that MUID, so a duplicate
            // or a missing feature fails the test.
            return repository.Get(table).First().Features.Single(f => (string)f.AttributeValues["MUID"] == muid);
        }

        private static Position At(Feature feature)
        {
            // Valid only for point features; a link's Coordinates is a list of positions and would
            // fail this cast.
            return (Position)feature.Geometry.Coordinates;
        }

        private static void WithCommaDecimals(Action action)
        {
            CultureInfo previous = CultureInfo.CurrentCulture;
            // The culture is cloned from the invariant one so only the two separators change.
            // Under it, a culture-dependent parse of "3566120.5" would treat the dot as a group
            // separator and not yield 3566120.5.
            CultureInfo comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            comma.NumberFormat.NumberDecimalSeparator = ",";
            comma.NumberFormat.NumberGroupSeparator = ".";
            CultureInfo.CurrentCulture = comma;
            try
            {
                action();
            }
            finally
            {
                // Restored in finally so that a failing assertion does not leave the comma culture
                // in place for later tests.
                CultureInfo.CurrentCulture = previous;
            }
        }

        [Fact]
        public void ReadIsybauFile_ImportsManholesStructuresAndLinks()
        {
            IsybauConfiguration config = LoadConfig();
            IsybauRepository repository = Import(Sample, config);

            Assert.Equal(new[] { "Manholes", "Structures", "Links" }, repository.GetAll().Select(fc => fc.Id));
            // The network identifier is read back through the configuration object, not through
            // the repository.
            Assert.Equal("NETZ-01", config.KennungID);

            Feature s1 = Find(repository, "Manholes", "S1");
            Assert.Equal(3566120.5, At(s1).X);
            Assert.Equal(5934560.25, At(s1).Y);
            // Levels stay strings exactly as written, while TypeNo and NetTypeNo are boxed ints.
            // Assert.Equal on an object compares types too, so 1 and "1" would not match.
            Assert.Equal("50.1", s1.AttributeValues["InvertLevel"]);
            Assert.Equal("52.6", s1.AttributeValues["GroundLevel"]);
            Assert.Equal(1, s1.AttributeValues["TypeNo"]);
            Assert.Equal(1, s1.AttributeValues["NetTypeNo"]);
            Feature s2 = Find(repository, "Manholes", "S2");
            Assert.Equal("49.2", s2.AttributeValues["InvertLevel"]);
            Assert.Equal("52.3", s2.AttributeValues["GroundLevel"]);
            // S2's net type is 3 where S1's is 1, so the value is taken from each manhole's own
            // data.
            Assert.Equal(3, s2.AttributeValues["NetTypeNo"]);

            Feature b1 = Find(repository, "Structures", "B1");
            Assert.Equal(3566190.75, At(b1).X);
            Assert.Equal(2, b1.AttributeValues["TypeNo"]);
            Assert.Equal(2, b1.AttributeValues["NetTypeNo"]);
            Assert.Equal("5", b1.AttributeValues["Bauwerkstyp"]);

            List<Position> h1 = (List<Position>)Find(repository, "Links", "H1").Geometry.Coordinates;
            // Each link here holds two positions, and H1's first X equals S1's X of 3566120.5.
            Assert.Equal(new[] { 3566120.5, 3566160 }, h1.Select(p => p.X));
            List<Position> h2 = (List<Position>)Find(repository, "Links", "H2").Geometry.Coordinates;
            Assert.Equal(new[] { 5934530.5, 5934515 }, h2.Select(p => p.Y));

            // The file's numbers use '.', whatever the machine's decimal separator.
            WithCommaDecimals(() =>
            {
                // The same file imported under the comma culture must give the same coordinates as
                // before.
                IsybauRepository again = Import(Sample, config);
                Assert.Equal(3566120.5, At(Find(again, "Manholes", "S1")).X);
                Assert.Equal(new[] { 5934530.5, 5934515 }, ((List<Position>)Find(again, "Links", "H2").Geometry.Coordinates).Select(p => p.Y));
            });
        }

        [Fact]
        public void LookUp_FindsTheImportedCollections_AlsoInARepositoryGivenThemBySet()
        {
            IsybauRepository repository = Import(Sample, LoadConfig());

            Assert.True(repository.Contains("Links"));
            Assert.False(repository.Contains("Pumps"));
            Assert.Empty(repository.Get("Pumps"));
            Assert.Equal(2, repository.Get("Manholes").First().Features.Count);

            IsybauRepository other = new IsybauRepository("other.xml");
            other.Set(repository.GetAll());
            Assert.True(other.Contains("Structures"));
            // Set shares the collection objects instead of copying them, so both repositories
            // return the very same instance.
            Assert.Same(repository.Get("Links").First(), other.Get("Links").First());
            Assert.Equal(3, other.GetAll().Count());
        }

        [Fact]
        public void WriteIsybauFile_ExportsWhatImportsBackTheSame()
        {
            IsybauConfiguration config = LoadConfig();
            IsybauRepository original = Import(Sample, config);
            string exported = Path.GetTempFileName();
            try
            {
                IsybauRepository output = new IsybauRepository(exported);
                output.Set(original.GetAll());
                // The export runs under the comma culture, so a matching re-import shows it wrote
                // dot decimals.
                WithCommaDecimals(() => Assert.True(output.WriteIsybauFile(config)));

                IsybauConfiguration reloaded = LoadConfig();
                // Fresh rules are loaded before this import, so the identifier checked next must
                // come from the exported file.
                IsybauRepository back = Import(exported, reloaded);
                Assert.Equal("NETZ-01", reloaded.KennungID);
                foreach (string table in new[] { "Manholes", "Structures", "Links" })
                {
                    List<Feature> before = original.Get(table).First().Features;
                    List<Feature> after = back.Get(table).First().Features;
                    Assert.Equal(before.Count, after.Count);
                    for (int i = 0; i < before.Count; i++)
                    {
                        foreach (KeyValuePair<string, object> value in before[i].AttributeValues)
                            Assert.Equal(value.Value.ToString(), after[i].AttributeValues[value.Key].ToString());
                    }
                }
                Assert.Equal(5934560.25, At(Find(back, "Manholes", "S1")).Y);
                Assert.Equal(3566190.75, At(Find(back, "Structures", "B1")).X);
            }
            finally
            {
                File.Delete(exported);
            }
        }

        [Fact]
        public void ReadIsybauFile_IsFalse_ForAGeometryThatIsNotANumber()
        {
            string broken = Path.GetTempFileName();
            try
            {
                // Only B1's easting is made non-numeric, and that alone must make the whole import
                // return false.
                File.WriteAllText(broken, File.ReadAllText(Sample).Replace("<Rechtswert>3566190.75</Rechtswert>", "<Rechtswert>east</Rechtswert>"));

                Assert.False(new IsybauRepository(broken).ReadIsybauFile(LoadConfig()));
            }
            finally
            {
                File.Delete(broken);
            }
        }

        [Fact]
        public void WriteIsybauFile_IsFalse_AndKeepsTheFile_WithoutThreeTableRules()
        {
            IsybauConfiguration config = LoadConfig();
            // With the links rule removed only two table rules remain. The export must then return
            // false and leave the existing file's text untouched.
            config.TableRules.RemoveAt(2);
            string exported = Path.GetTempFileName();
            try
            {
                File.WriteAllText(exported, "earlier export");

                Assert.False(new IsybauRepository(exported).WriteIsybauFile(config));
                Assert.Equal("earlier export", File.ReadAllText(exported));
            }
            finally
            {
                File.Delete(exported);
            }
        }
    }
}

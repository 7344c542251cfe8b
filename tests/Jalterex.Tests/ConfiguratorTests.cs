/*
 * Drives the one shared property vault through generating typed properties from control
 * descriptions, linking upper limits between parameters, applying rules, tracking which values
 * differ from the device's, importing files, and filtering current values by device features. Each
 * vault test starts from Fresh and adds properties through Add by id and type string. Two tests
 * replace process-wide state, the current device's protocol features and the current language
 * dictionary, and restore it in a finally block so that later tests see the original. The last
 * test checks the DataTable extension that builds columns and rows from control lists.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Configuration.Generator.Shared.XmlModels;
using FMB.Portation;
using Jalterex.Wpf.Localization;
using SerialPortWrapper;
using UI.Core.Conventions;
using UI.Core.Device;
using UI.Core.EventMessenger;
using UI.Core.Factory;
using UI.Core.Factory.Controls;
using UI.Core.Factory.DynamicProperties;
using UI.Core.Factory.Extensions;
using UI.Core.Localization;
using Xunit;

namespace Jalterex.Tests
{
    /// <summary>The configurator (property vault, rules, rule messages, table data); the tests share PropertyVault.Default, so they run one after another, each on a cleared vault.</summary>
    [Collection("PropertyVault")]
    public class ConfiguratorTests
    {
        /// <summary>
        /// Properties and the dependency list are cleared by separate calls, so both are needed for
        /// a test to start with no properties and no links from another test.
        /// </summary>
        private static PropertyVault Fresh()
        {
            var vault = PropertyVault.Default;
            vault.Clear();
            vault.ClearDependenciesList();
            return vault;
        }

        /// <summary>
        /// Builds the smallest control a property needs. The result is null when the type string is
        /// not supported, as the "guid" case shows.
        /// </summary>
        private static DynamicPropertyBase Add(PropertyVault vault, int id, string type, string defaultValue = null)
        {
            return vault.GenerateProperty(new UiControl { ParameterId = id, ParameterType = type, Default = defaultValue });
        }

        [Fact]
        public void GeneratesEveryParameterTypeAndBoundsByLinkedParameters()
        {
            var vault = Fresh();
            var types = new Dictionary<string, Type>
            {
                ["object"] = typeof(ObjectDynamicProperty), ["MAC"] = typeof(StringDynamicProperty), ["pin"] = typeof(StringDynamicProperty),
                ["string"] = typeof(StringDynamicProperty), ["lls"] = typeof(StringDynamicProperty), ["byte"] = typeof(ByteDynamicProperty),
                ["int16"] = typeof(Int16DynamicProperty), ["uint16"] = typeof(UInt16DynamicProperty), ["int32"] = typeof(Int32DynamicProperty),
                ["uint32"] = typeof(UInt32DynamicProperty), ["int64"] = typeof(Int64DynamicProperty), ["bitmask"] = typeof(Int64DynamicProperty),
                ["uint64"] = typeof(UInt64DynamicProperty), ["float"] = typeof(FloatDynamicProperty), ["double"] = typeof(DoubleDynamicProperty)
            };
            // Ids are pre-incremented, so the first type gets 1001. In the dictionary's insertion
            // order "pin" is third and gets 1003, the id the second request below asks for.
            var id = 1000;
            foreach (var type in types)
            {
                var property = Add(vault, ++id, type.Key, "7");
                Assert.IsType(type.Value, property);
                // Every type parses the same default text "7", so comparing through
                // Convert.ToString checks the value without naming each numeric type.
                Assert.Equal("7", Convert.ToString(property.GetValue()));
                Assert.Same(property, vault.DynamicProperties[id]);
            }

            // An unsupported type string yields null rather than throwing.
            Assert.Null(Add(vault, 2000, "guid"));
            // This overload takes the id and a typed default separately. A value set this way does
            // not count as a user change, so WasModified stays false.
            var withDefault = vault.GenerateProperty(10, new UiControl { ParameterType = "uint16" }, 300);
            Assert.Equal((ushort)300, withDefault.GetValue());
            Assert.False(withDefault.WasModified);

            // 21's (and 20's) upper limit is its own Max (200) and parameter 22's value, once 22 exists
            var bounded = (ByteDynamicProperty)vault.GenerateProperty(new UiControl { ParameterId = 21, ParameterType = "byte", Max = 200, MaxId = 22, Default = "150" });
            var sharing = (ByteDynamicProperty)vault.GenerateProperty(new UiControl { ParameterId = 20, ParameterType = "byte", Max = 200, MaxId = 22, Default = "150" });
            // Parameter 22 is created after 20 and 21, yet the link still takes effect, so a limit
            // can bind to an id that appears later.
            var limit = Add(vault, 22, "byte", "250");
            // Lowering 22 from 250 to 100 pulls both linked properties down from their default 150
            // to 100 without setting them again.
            limit.UpdateValue(100);
            Assert.Equal((byte)100, bounded.Value);
            Assert.Equal((byte)100, sharing.Value);
            limit.UpdateValue(240);
            // With 22 at 240 and its own Max at 200, the lower of the two applies, so 230 is
            // clamped to 200.
            bounded.UpdateValue(230);
            Assert.Equal((byte)200, bounded.Value);

            // each property but a password answers the messenger's requests for its parameter's value
            var requests = new[] { new ParameterValueRequest(21), new ParameterValueRequest(1003) };
            // Each request is filled in place by the property with its id. 21 reports its clamped
            // 200, while 1003, the "pin" property, leaves Value null.
            Array.ForEach(requests, Messenger.Instance.Send);
            Assert.Equal((byte)200, requests[0].Value);
            Assert.Null(requests[1].Value);
        }

        [Fact]
        public void RuleSetsItsParameterWhenDependencyTakesItsValue()
        {
            var vault = Fresh();
            // No default is given, so the byte starts at 0, the value checked before the rule
            // fires.
            var ruled = Add(vault, 30, "byte");
            Add(vault, 31, "string", "off");
            // The first rule also depends on 99, and the second targets 98. Neither id has a
            // property, yet the rules load and the first still fires once 31 matches.
            vault.AssignRules(new[]
            {
                new PropertyRule { ParameterId = 30, Value = "5", Dependencies = { new PropertyRuleDependency { ParameterId = 31, Value = "on" }, new PropertyRuleDependency { ParameterId = 99, Value = "1" } } },
                new PropertyRule { ParameterId = 98, Value = "1", Dependencies = { new PropertyRuleDependency { ParameterId = 31, Value = "on" } } }
            });

            // Any value other than the dependency's "on" leaves the ruled property at its default.
            vault.UpdateProperty(31, "other");
            Assert.Equal((byte)0, ruled.GetValue());
            vault.UpdateProperty(31, "on");
            Assert.Equal((byte)5, ruled.GetValue());
        }

        [Fact]
        public async Task ValuesFromAndToTheDevice()
        {
            var vault = Fresh();
            var number = Add(vault, 40, "uint16", "1");
            var text = Add(vault, 41, "string", "x");
            // Newly generated properties count as changes, so ResolveChanges reports both defaults
            // keyed by id with their typed values.
            Assert.Equal(new Dictionary<int, object> { [40] = (ushort)1, [41] = "x" }, vault.ResolveChanges().Value);

            // Device values replace the property values and become the baseline, so nothing counts
            // as changed afterwards. Id 77 has no property and is skipped without failing the
            // load.
            var loaded = await vault.UpdatePropertyVaultWithNewValues(new[] { new ResponseValue((ushort)40, 500), new ResponseValue(41, "device"), new ResponseValue(77, 1) });
            Assert.True(loaded.IsSuccess);
            Assert.Equal((ushort)500, number.GetValue());
            Assert.Empty(vault.ResolveChanges().Value);

            vault.UpdateProperty(40, "600");
            // The string is parsed to the property's type. Text that does not parse leaves 600 in
            // place, and the unknown id 99 is ignored, so only one change remains.
            vault.UpdateProperty(40, "not a number");
            vault.UpdateProperty(99, 1);
            Assert.Equal(new Dictionary<int, object> { [40] = (ushort)600 }, vault.ResolveChanges().Value);
            // Committing makes the current values the new baseline.
            vault.CommitAll();
            Assert.Empty(vault.ResolveChanges().Value);

            // Unlike UpdateProperty, UpdateVault sets the value without marking the property
            // modified.
            vault.UpdateVault(new Dictionary<int, object> { [41] = "stored" });
            Assert.Equal("stored", text.GetValue());
            Assert.False(text.WasModified);

            // Clear drops every property, and a property generated again counts as a new change.
            vault.Clear();
            Assert.Empty(vault.DynamicProperties);
            Add(vault, 40, "uint16", "1");
            Assert.Single(vault.ResolveChanges().Value);
        }

        [Fact]
        public void ImportsAFileAndDerivesDigitalOut2ModeFromIo5()
        {
            var vault = Fresh();
            Add(vault, 100, "byte");
            var digitalOut2Mode = Add(vault, 138, "byte");
            var other = Add(vault, 50, "int32", "3");
            other.UpdateValue(9);

            // The file sets io5 (100) to 2 and has no entry for 138, so 138 is derived as 4. Id 7
            // has no property and is ignored.
            vault.SetProperties(new ConfigurationPortation { ConfigurationPortationItems = { new ConfigurationPortationItem { Id = 100, Value = "2" }, new ConfigurationPortationItem { Id = 7, Value = "1" } } });
            Assert.Equal((byte)4, digitalOut2Mode.GetValue());
            Assert.Equal((byte)2, vault.DynamicProperties[100] is DynamicPropertyBase io5 ? io5.GetValue() : null);
            // Parameter 50 is missing from the file and returns to its default 3, dropping the
            // earlier 9. An import does not keep edited values that the file leaves out.
            Assert.Equal(3, other.GetValue());

            // When the file carries 138 itself, its value 1 wins over the value derived from io5.
            vault.SetProperties(new ConfigurationPortation { ConfigurationPortationItems = { new ConfigurationPortationItem { Id = 100, Value = "2" }, new ConfigurationPortationItem { Id = 138, Value = "1" } } });
            Assert.Equal((byte)1, digitalOut2Mode.GetValue());
        }

        [Fact]
        public void CurrentValuesHoldTst100LockParametersOnlyWithThatFeature()
        {
            var vault = Fresh();
            // Four int32 properties, 302 to 305, each hold their own id as value, so the filtered
            // result shows which ids passed.
            foreach (var id in Enumerable.Range(302, 4))
            {
                Add(vault, id, "int32", id.ToString());
            }

            // The current device is a shared resource, so its features are saved here and restored
            // in finally.
            var device = ResourceLocator.Find<CurrentDevice>("CurrentDevice", false);
            var features = device.StatusProtocolFeatures;
            try
            {
                // Without features, only 302 of the four appears in the current values.
                device.StatusProtocolFeatures = default(StatusProtocolFeatures);
                Assert.Equal(new Dictionary<int, object> { [302] = 302 }, vault.GetCurrentValues().Value);

                device.StatusProtocolFeatures = StatusProtocolFeatures.Tst100LockFunctionality;
                Assert.Equal(new[] { 302, 303, 304, 305 }, vault.GetCurrentValues().Value.Keys.OrderBy(x => x));
            }
            finally
            {
                device.StatusProtocolFeatures = features;
            }
        }

        [Fact]
        public void RuleMessageFillsTheParameterName()
        {
            // The language dictionary is process-wide, so the test installs its own and restores
            // the previous one in finally.
            var previous = LanguageDictionary.Current;
            LanguageDictionary.Current = new LanguageDictionary(new Dictionary<string, object>
            {
                ["RulesMessages.Changed.Tooltip"] = new ToolTipObject { ToolTipHeader = "{name} changed", ToolTipBody = "Changed by a rule" },
                ["Parameters.Speed"] = "Speed limit"
            });
            try
            {
                var creator = new RuleMessageCreator();
                // The tooltip key is built from the message type. The parameter key's translation
                // replaces {name} in the header, and the tuple holds the body first and the header
                // second.
                Assert.Equal(("Changed by a rule", "Speed limit changed"), creator.Create("Changed", "Parameters.Speed"));
                // An unknown parameter key leaves the name empty, so only " changed" remains.
                Assert.Equal(("Changed by a rule", " changed"), creator.Create("Changed", "Parameters.Unknown"));
                // An unknown message type gives null for both parts.
                Assert.Equal(((string)null, (string)null), creator.Create("Unknown", "Parameters.Speed"));
            }
            finally
            {
                LanguageDictionary.Current = previous;
            }
        }

        /// <summary>
        /// A bare control type, so that cells and the column type can be checked by identity.
        /// </summary>
        private sealed class CellControl : ControlBase
        {
        }

        [Fact]
        public void FillsColumnsAndRowsFromControls()
        {
            var columns = new List<TableControlColumn>
            {
                new TableControlColumn { Name = "Sensor", UiControls = { new UiControl(), new UiControl() } },
                new TableControlColumn { Name = "Empty", UiControls = { new UiControl(), new UiControl() } }
            };
            var cells = new[] { new CellControl(), new CellControl() };
            var table = new DataTable();

            // Each array in the list holds one column's cells from top to bottom, not one row. The
            // first array fills "Sensor" in rows 0 and 1, and the second fills "Empty".
            table.FillColumnsAndRows(columns, new List<ControlBase[]> { new ControlBase[] { cells[0], cells[1] }, new ControlBase[] { null, null } });

            // A column's type comes from the controls in its cells. A column holding only nulls
            // falls back to string, and its cells hold DBNull.
            Assert.Equal(typeof(CellControl), table.Columns["Sensor"].DataType);
            Assert.Equal(typeof(string), table.Columns["Empty"].DataType);
            Assert.Equal(2, table.Rows.Count);
            Assert.Same(cells[1], table.Rows[1]["Sensor"]);
            Assert.Equal(DBNull.Value, table.Rows[0]["Empty"]);
        }
    }
}

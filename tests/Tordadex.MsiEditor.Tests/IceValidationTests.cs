/*
 * Tests for ICE validation: running a validation with a .cub built on the fly, turning
 * tab-separated ICE messages into results and table or cell marks, and showing a result's key.
 * Validate returns before the validation ends, and the end is signalled through
 * IceValidationResultsChanged, which the first test waits on from its own thread.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Tordadex.MsiEditor.Validation;
using Xunit;

namespace Tordadex.MsiEditor.Tests
{
    public class IceValidationTests
    {
        [Fact]
        public void AValidationWithAModuleFinishes()
        {
            Msi msi = TestPackage.Open(TestPackage.Copy());
            string cub = Path.Combine(TestPackage.NewFolder(), "test.cub");
            // Builds the smallest .cub the test needs with an external command-line tool run in
            // the data folder: one sequenced ICE action and its CustomAction row. Validation with
            // this module is expected to finish with no results.
            TestPackage.Run(
                "msibuild",
                string.Format(
                    "\"{0}\" -q \"{1}\" -q \"{2}\" -q \"{3}\" -q \"{4}\"",
                    cub,
                    "CREATE TABLE `_ICESequence` (`Action` CHAR(72) NOT NULL, `Condition` CHAR(255), `Sequence` SHORT PRIMARY KEY `Action`)",
                    "CREATE TABLE `CustomAction` (`Action` CHAR(72) NOT NULL, `Type` SHORT NOT NULL, `Source` CHAR(72), `Target` CHAR(255), `ExtendedType` LONG PRIMARY KEY `Action`)",
                    "INSERT INTO `_ICESequence` (`Action`, `Sequence`) VALUES ('ICE01', 10)",
                    "INSERT INTO `CustomAction` (`Action`, `Type`, `Target`) VALUES ('ICE01', 37, 'Session.Message 0')"),
                TestPackage.DataFolder);
            var finished = new ManualResetEvent(false);
            msi.IceValidationResultsChanged += sender => finished.Set();

            msi.Validate(cub);

            // WaitOne returns false after 60 seconds, so a validation that never ends fails the
            // test instead of hanging it.
            Assert.True(finished.WaitOne(60000));
            Assert.False(msi.IsValidating);
            Assert.Empty(msi.IceValidationResults);
        }

        [Fact]
        public void IceMessagesBecomeResultsAndMarks()
        {
            Msi msi = TestPackage.Open(TestPackage.Copy());
            MsiTable registry = msi.Tables["Registry"];
            MsiRowView rowView = registry.DefaultView.GetRowView(new[] { "SampleRegistry" });

            // Each message holds tab-separated fields: the ICE name, a type number, a text, a help
            // field, and then optionally a table, a column and key values. The assertions below
            // expect type 1 to become "Error" and type 2 to become "Warning".
            msi.OnIceMessage("ICE38\t1\tComponent installs to user profile.\thttp://help/ice38\tRegistry\tKey\tSampleRegistry", "test.cub");
            msi.OnIceMessage("ICE57\t2\tPer-user and per-machine data mixed.\thttp://help/ice57\tComponent\tComponent", "test.cub");
            // A message with no table field still becomes a result, with Table null. The "Action
            // start" line below is not in the tab-separated form and is dropped, which is why
            // three results are expected, not four.
            msi.OnIceMessage("ICE99\t3\tThe ICE ran.", "test.cub");
            msi.OnIceMessage("Action start 12:00:00: ICE99.", "test.cub");

            Assert.Equal(3, msi.IceValidationResults.Count);
            Model.MsiIceValidationResult error = msi.IceValidationResults[0];
            Assert.Equal(new object[] { "ICE38", "Error", "Registry", "Key", "test.cub" }, new object[] { error.Ice, error.Type, error.Table, error.Column, error.Cub });
            Assert.Equal(new[] { "SampleRegistry" }, error.Key);
            Assert.Equal("Warning", msi.IceValidationResults[1].Type);
            Assert.Null(msi.IceValidationResults[2].Table);
            // An error sets the table's error flag. A warning that names only a table and a
            // column, with no key, sets only that table's warning flag. The error also marks the
            // named cell of the row whose key matches, sets the row's data-validation error, and
            // leaves the other columns unmarked.
            Assert.True(registry.IsIceErrorPresent);
            Assert.True(msi.Tables["Component"].IsIceWarningPresent);
            Assert.False(msi.Tables["Component"].IsIceErrorPresent);
            Assert.True(rowView["Key"].CellState(StateFlags.IceInvalid));
            Assert.Contains("ICE38", rowView["Key"].IceValidationResult);
            Assert.True(rowView.Row.GetDataValidationError("Key"));
            Assert.False(rowView["Name"].CellState(StateFlags.IceInvalid));

            // Clears the table flags, the cell marks and the cell result text together.
            msi.UnsetValidationResults();

            Assert.False(registry.IsIceErrorPresent);
            Assert.False(msi.Tables["Component"].IsIceWarningPresent);
            Assert.False(rowView["Key"].CellState(StateFlags.IceInvalid));
            Assert.Null(rowView["Key"].IceValidationResult);
        }

        [Fact]
        public void AResultShowsItsKeysInTheirOrder()
        {
            var result = new Model.MsiIceValidationResult { Key = new[] { "Core", "ToolComponent", "Extra" } };

            // KeyString joins the key parts with single spaces, in array order.
            Assert.Equal("Core ToolComponent Extra", new Wpf.Controls.MsiIceValidationResultExt(result).KeyString);
        }
    }
}

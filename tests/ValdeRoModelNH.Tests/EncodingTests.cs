/*
 * Checks encoders of the model layer without a database: Base36 text conversion, the BinaryIntList
 * column type, and the WaitForExitAsync process extension. RoundTrip takes the place of a database
 * column. It writes a value with NullSafeSet into a MySqlCommand parameter, then reads the value
 * back with NullSafeGet from a one-row DataTable reader.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Threading.Tasks;
using MySqlConnector;
using ValdeRo.Model.NH;
using Xunit;

namespace ValdeRoModelNH.Tests
{
    public class EncodingTests
    {
        [Fact]
        public void Base36RoundTripsAndReadsEitherCase()
        {
            // 71 is 1 × 36 + 35, and the digit for 35 is Z, so the text is 1Z. ToLong also accepts
            // the lowercase 1z.
            Assert.Equal("1Z", Base36.FromLong(71));
            Assert.Equal(71, Base36.ToLong("1z"));
            // The values cover the largest single digit (35), the first two-digit value (36) and
            // the largest long.
            foreach (var value in new[] { 1L, 35L, 36L, 1234567890123L, long.MaxValue })
            {
                Assert.Equal(value, Base36.ToLong(Base36.FromLong(value)));
            }
            Assert.Matches("^[0-9A-Z]{12}$", Base36.GenerateRandomString(12));
        }

        [Fact]
        public void BinaryIntListRoundTripsThroughAColumn()
        {
            var type = new BinaryIntList();
            Assert.Equal(new List<int> { 7, -1, int.MaxValue, 70000 }, RoundTrip(type, new List<int> { 7, -1, int.MaxValue, 70000 }));
            // An empty list is written as one byte and reads back empty; null stays null.
            Assert.Empty((List<int>)RoundTrip(type, new List<int>()));
            Assert.Null(RoundTrip(type, null));
            Assert.True(type.Equals(new List<int> { 1, 2 }, type.DeepCopy(new List<int> { 1, 2 })));
            // Equals compares in order, so the same items in another order are not equal.
            Assert.False(type.Equals(new List<int> { 1, 2 }, new List<int> { 2, 1 }));
        }

        [Fact]
        public async Task WaitingForAnExitedProcessCompletes()
        {
            // true is a command that exits at once, and it has to be on the PATH.
            using var process = Process.Start("true");
            process.EnableRaisingEvents = true;
            // The process has already exited before the async wait begins, which is the case under
            // test.
            process.WaitForExit();
            // WaitAsync limits the test to ten seconds, so a wait that never completes fails with
            // a timeout and does not hang.
            await ValdeRo.Admin.Extensions.WaitForExitAsync(process).WaitAsync(TimeSpan.FromSeconds(10));
        }

        private static object RoundTrip(BinaryIntList type, List<int> value)
        {
            var cmd = new MySqlCommand();
            cmd.Parameters.Add(new MySqlParameter("Children", MySqlDbType.Blob));
            type.NullSafeSet(cmd, value, 0, null);

            var table = new DataTable();
            table.Columns.Add("Children", typeof(byte[]));
            // The parameter's value becomes the one cell of the row, which NullSafeGet then reads
            // as the Children column.
            table.Rows.Add(cmd.Parameters[0].Value);
            using var reader = table.CreateDataReader();
            reader.Read();
            return type.NullSafeGet(reader, new[] { "Children" }, null, null);
        }
    }
}

/*
 * Checks the exact SQL text KxDataDynamics.MakeSql builds from a KxData without running it, one
 * action type per fact. Every case targets Booking through the Table helper. The assertions pin
 * spacing, parameter names and clause order, so any change in how MakeSql joins its strings shows
 * up here.
 */
using System;
using Garlezo.Core.Data;
using Xunit;

namespace Enterprise.Tests
{
    public class DataDynamicsTests
    {
        private static KxData Table(ActionType action)
        {
            // With TargetType.Table, the second argument is the table name.
            return new KxData("rows", "Booking", TargetType.Table, action);
        }

        [Fact]
        public void SelectJoinsEqualNotEqualNullAndBetweenKeysAndOrders()
        {
            var data = Table(ActionType.Select);
            data.AddKeyField("Site", 3, KxValueType.Int);
            data.AddNEKeyField("Status", "X", KxValueType.String);
            // A DBNull key value turns = into IS NULL and <> into IS NOT NULL, with no parameter.
            // BETWEEN binds two parameters, named with the suffixes 1 and 2.
            data.AddKeyField("Deleted", DBNull.Value, KxValueType.DateTime);
            data.AddNEKeyField("Owner", DBNull.Value, KxValueType.String);
            data.AddBETWEENKeyField("Arrival", new DateTime(2026, 1, 1), new DateTime(2026, 2, 1), KxValueType.DateTime);
            // Order fields appear in the order they were added: Arrival DESC, then Site ASC.
            data.AddOrderField("Arrival", KxDataOrderType.Descending);
            data.AddOrderField("Site", KxDataOrderType.Ascending);

            Assert.Equal("Select * FROM Booking WHERE  Site = @Site AND Status <> @Status AND Deleted IS NULL AND Owner IS NOT NULL AND Arrival BETWEEN @Arrival1 AND @Arrival2 ORDER BY Arrival DESC,Site ASC",
                KxDataDynamics.MakeSql(data));
        }

        [Fact]
        public void ScalarsCountAndTakeTheMaximum()
        {
            var count = Table(ActionType.ScalarCount);
            count.AddKeyField("Site", 3, KxValueType.Int);
            var max = Table(ActionType.Scalar);
            max.ScalarField = "Nights";

            Assert.Equal("Select count(1) FROM Booking WHERE  Site = @Site", KxDataDynamics.MakeSql(count));
            Assert.Equal("Select MAX(Nights) FROM Booking", KxDataDynamics.MakeSql(max));
        }

        [Fact]
        public void InsertWritesKeysAndParametersAndSelectsTheNewIdentity()
        {
            var data = Table(ActionType.Insert);
            // An auto key with value 0 is left out of the columns, which hold the parameters and
            // then the key fields. The insert then ends with select @@IDENTITY, which is dropped
            // once the value is nonzero (7 below).
            data.AutoKeyField = new KxDataValue("BookingId", 0, KxValueType.Int);
            data.AddParameter("Nights", 2, KxValueType.Int);
            data.AddKeyField("Site", 3, KxValueType.Int);

            Assert.Equal("INSERT INTO Booking ( Nights,Site ) VALUES ( @Nights,@Site ); select @@IDENTITY;", KxDataDynamics.MakeSql(data));

            data.AutoKeyField.Value = 7;
            Assert.Equal("INSERT INTO Booking ( Nights,Site ) VALUES ( @Nights,@Site )", KxDataDynamics.MakeSql(data));
        }

        [Fact]
        public void UpdateAndDeleteUseTheAutoKeyAndDeleteKeepsAnEmptyWhere()
        {
            var update = Table(ActionType.Update);
            // In an update, the auto key becomes the whole WHERE clause and the Site key field
            // does not appear. The parameters form the SET list.
            update.AutoKeyField = new KxDataValue("BookingId", 7, KxValueType.Int);
            update.AddKeyField("Site", 3, KxValueType.Int);
            update.AddParameter("Nights", 2, KxValueType.Int);
            update.AddParameter("Name", "A", KxValueType.String);

            Assert.Equal("UPDATE Booking SET  Nights = @Nights, Name = @Name WHERE BookingId = @BookingId", KxDataDynamics.MakeSql(update));
            // A delete with no keys still ends in WHERE with nothing after it.
            Assert.Equal("DELETE FROM Booking WHERE ", KxDataDynamics.MakeSql(Table(ActionType.Delete)));
        }

        [Fact]
        public void InsertOrUpdateWithNothingToWriteThrows()
        {
            var update = Table(ActionType.Update);
            update.AddKeyField("Site", 3, KxValueType.Int);

            // An insert with nothing to write, and an update with a key but no parameters, both
            // throw a plain Exception with these messages.
            Assert.Equal("No Fields or values to insert.", Assert.Throws<Exception>(() => KxDataDynamics.MakeSql(Table(ActionType.Insert))).Message);
            Assert.Equal("No parameters to update.", Assert.Throws<Exception>(() => KxDataDynamics.MakeSql(update)).Message);
        }
    }
}

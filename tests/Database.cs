/*
 * Creates the test schema once per run and offers two KxData helpers: Run executes a statement and
 * fails the test with its LastError, and Count returns a row count. Tests call EnsureSchema before
 * touching any table. With parallelization turned off by the assembly attribute, the tests use
 * this one database one at a time.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Garlezo.Core.Data;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Enterprise.Tests
{
    /// <summary>
    /// The Garlezo database on the SQL Server stand-in: Garlezo.Core's schema, and a Guest table
    /// with procedures of the tests' own.
    /// </summary>
    public static class Database
    {
        /// <summary>
        /// A default Lazy runs the script only once. If the script throws, the same exception is
        /// thrown again on every later Value, so one failed batch fails each test that needs the
        /// schema.
        /// </summary>
        private static readonly Lazy<bool> schema = new Lazy<bool>(() =>
        {
            // Among the added procedures, Delete removes only rows with Locked = 0 and returns how
            // many rows with that id are still there: 1 for a locked guest, and 0 once the row is
            // deleted.
            var script = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Garlezo.Core.sql")) +
                "\nCREATE TABLE Guest (GuestId int IDENTITY(1,1) NOT NULL PRIMARY KEY, Name nvarchar(50) NULL, Nights int NULL, VIP bit NULL," +
                " Arrival datetime NULL, GuestKey uniqueidentifier NULL, Photo varbinary(100) NULL, Notes text NULL, Locked int NULL)\nGO\n" +
                "CREATE PROCEDURE GarlezoGuestSelect @GuestId int AS SELECT * FROM Guest WHERE GuestId = @GuestId\nGO\n" +
                "CREATE PROCEDURE GarlezoGuestCreate @Name nvarchar(50) = 'Walk-in' AS INSERT INTO Guest (Name, Nights, Locked) VALUES (@Name, 1, 0); RETURN @@IDENTITY\nGO\n" +
                "CREATE PROCEDURE GarlezoGuestUpdate @GuestId int AS UPDATE Guest SET Nights = Nights + 1 WHERE GuestId = @GuestId; RETURN 0\nGO\n" +
                "CREATE PROCEDURE GarlezoGuestDelete @GuestId int AS DELETE FROM Guest WHERE GuestId = @GuestId AND Locked = 0; RETURN (SELECT COUNT(1) FROM Guest WHERE GuestId = @GuestId)\nGO\n" +
                "CREATE PROCEDURE GuestNames AS SELECT Name FROM Guest ORDER BY Name\nGO\n";
            // GO separates batches but is not T-SQL, so the script is split on lines holding only
            // GO. The whitespace left after the last GO is skipped below.
            foreach (var batch in Regex.Split(script, @"^GO\s*$", RegexOptions.Multiline))
            {
                if (batch.Trim().Length > 0)
                {
                    Run(batch);
                }
            }
            return true;
        });

        public static void EnsureSchema()
        {
            Assert.True(schema.Value);
        }

        public static void Run(string sql)
        {
            var data = new KxData("x", sql, TargetType.Static, ActionType.Update);
            Assert.True(data.Execute(), data.LastError);
        }

        public static int Count(string table, string where)
        {
            return Convert.ToInt32(new KxData("x", "SELECT COUNT(1) FROM " + table + " WHERE " + where, TargetType.Static, ActionType.Scalar).ExecuteScalar());
        }
    }
}

/*
 * Exercises the SQLite wrapper through ISQLiteConnection and ISQLiteCommand against real database
 * files. It covers object mapping and CRUD, the IBusinessEntity helpers, and SqlTransaction commit
 * and rollback. It also covers raw queries typed by declared column types, queries through a
 * TableMappingWrapper, and DateTime stored as ticks or text. Every test opens its own temp file
 * with Open, which records the connection so Dispose can close it and delete the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cirrious.MvvmCross.Plugins.Sqlite.Droid;
using SQLite;
using Xunit;

namespace Cirrious.MvvmCross.Plugins.Sqlite.Tests
{
    public class Item : IBusinessEntity
    {
        [PrimaryKey, AutoIncrement]
        public int ID { get; set; }

        public string Name { get; set; }
    }

    public class SqliteTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new class instance per test, so this list only ever holds the
        /// connections of one test.
        /// </summary>
        private readonly List<SQLiteConnectionWrapper> opened = new List<SQLiteConnectionWrapper>();

        /// <summary>
        /// A fresh database file, with DateTime stored as ticks or as text.
        /// </summary>
        private ISQLiteConnection Open(bool storeDateTimeAsTicks = true)
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
            // The three-argument form passes false for storing DateTime as ticks, so this
            // connection stores dates as text.
            var connection = storeDateTimeAsTicks
                ? new SQLiteConnectionWrapper(path)
                : new SQLiteConnectionWrapper(path, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create, false);
            this.opened.Add(connection);
            return connection;
        }

        public void Dispose()
        {
            foreach (var connection in this.opened)
            {
                // Each connection is closed before its file is deleted, so the file is no longer
                // held open.
                connection.Close();
                File.Delete(connection.DatabasePath);
            }
        }

        private static IEnumerable<string> Names(IEnumerable<Item> items)
        {
            return items.Select(i => i.Name);
        }

        [Fact]
        public void MapsObjectsThroughTheConnectionInterface()
        {
            var db = this.Open();
            db.CreateTable<Item>();
            Assert.Equal(1, db.Insert(new Item { Name = "a" }));
            // A fresh table numbers rows 1, 2, 3 in insert order, and the Get(2), Find(ID == 3)
            // and Delete<Item>(1) calls below depend on that. InsertAll reports the 2 rows it
            // added.
            Assert.Equal(2, db.InsertAll(new[] { new Item { Name = "b" }, new Item { Name = "c" } }, true));

            var b = db.Get<Item>(2);
            b.Name = "B";
            Assert.Equal(1, db.Update(b));
            Assert.Equal("B", db.Get<Item>(i => i.Name == "B").Name);
            Assert.Equal("c", db.Find<Item>(i => i.ID == 3).Name);
            Assert.Equal(1, db.Delete<Item>(1));
            Assert.Null(db.Find<Item>(1));

            Assert.Equal(new[] { "B", "c" }, Names(db.Query<Item>("select * from Item where ID > ? order by ID", 0)));
            Assert.Equal(2, db.ExecuteScalar<int>("select count(*) from Item"));
            Assert.Equal(new[] { "B", "c" }, Names(db.Table<Item>()));
        }

        [Fact]
        public void SavesGetsAndDeletesBusinessEntities()
        {
            var db = this.Open();
            db.CreateTable<Item>();
            var a = new Item { Name = "a" };
            db.SaveItem(a);
            // a took ID 1, so this second new item gets 2. The update of a below is expected to
            // return a.ID, which is 1.
            Assert.Equal(2, db.SaveItem(new Item { Name = "b" }));
            a.Name = "A";
            Assert.Equal(a.ID, db.SaveItem(a));

            Assert.Equal(new[] { "A", "b" }, Names(db.GetItems<Item>()));
            Assert.Equal("A", db.GetItem<Item>(a.ID).Name);
            Assert.Equal(1, db.DeleteItem<Item>(a.ID));
            Assert.Null(db.GetItem<Item>(a.ID));
        }

        [Fact]
        public void SqlTransactionKeepsCommittedRowsAndRollsBackOnDispose()
        {
            var db = this.Open();
            db.CreateTable<Item>();
            using (var transaction = new SqlTransaction(db))
            {
                db.Insert(new Item { Name = "kept" });
                transaction.Commit();
            }
            using (new SqlTransaction(db))
            {
                db.Insert(new Item { Name = "dropped" });
            }

            // The second block was disposed without Commit, which rolled back the dropped row and
            // left no transaction open.
            Assert.False(db.IsInTransaction);
            Assert.Equal(new[] { "kept" }, Names(db.Table<Item>()));
        }

        [Fact]
        public void ReadsBoundQueriesTypedByTheDeclaredColumnTypes()
        {
            var db = this.Open();
            var date = new DateTime(2026, 12, 13, 10, 20, 30);
            // Each declared type picks the CLR type of the value read back. int and integer give
            // int, tinyint byte, smallint short, bit bool and datetime DateTime. decimal gives
            // decimal, varbinary byte[], nvarchar and text string, real double and bigint long.
            db.Execute("create table T (I int, Y tinyint, S smallint, B bit, D datetime, M decimal(10,2), V varbinary(4), C nvarchar(9), N integer, R real, X text, L bigint)");
            db.CreateCommand("insert into T values (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)", 1, 2, 3, true, date, 4.5m, new byte[] { 7 }, "c", 5, 6.5, "x", date.Ticks).ExecuteNonQuery();

            // The trailing 1 binds the positional ?, and the named @c is bound separately below.
            var select = db.CreateCommand("select * from T where I = ? and C = @c", 1);
            select.Bind("@c", "c");

            var row = Assert.Single(select.ExecuteQuery("T"));
            Assert.Equal(new object[] { 1, (byte)2, (short)3, true, date, 4.5m, new byte[] { 7 }, "c", 5, 6.5, "x", date.Ticks }, row.Values);
        }

        [Fact]
        public void QueriesThroughATableMappingWrapper()
        {
            var db = this.Open();
            db.CreateTable<Item>();
            db.Insert(new Item { Name = "a" });
            // The cast works because the wrapper is a SQLiteConnection. Its GetMapping<Item> is
            // wrapped into an ITableMapping for the three mapped query paths below.
            var map = new TableMappingWrapper(((SQLiteConnection)db).GetMapping<Item>());

            Assert.Equal("a", ((Item)Assert.Single(db.Query(map, "select * from Item"))).Name);
            Assert.Equal("a", ((Item)db.DeferredQuery(map, "select * from Item where Name = ?", "a").Single()).Name);
            Assert.Equal("a", db.CreateCommand("select * from Item").ExecuteQuery<Item>(map).Single().Name);
        }

        [Fact]
        public void RefusesToBindAValueOfAnUnsupportedType()
        {
            var select = this.Open().CreateCommand("select ?");
            // Binding a plain object is accepted here; the NotSupportedException only appears when
            // the command executes.
            select.Bind(new object());
            Assert.Throws<NotSupportedException>(() => select.ExecuteQuery(null));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void BindsAndReadsDateTimeAsTicksOrTextPerTheConnection(bool storeDateTimeAsTicks)
        {
            var db = this.Open(storeDateTimeAsTicks);
            var date = new DateTime(2026, 12, 13, 10, 20, 30);
            db.Execute("create table T (D datetime)");
            // The stored value uses this connection's format, ticks or text. The WHERE D = ? match
            // below only succeeds if Bind(date) is converted the same way.
            db.Execute("insert into T values (?)", storeDateTimeAsTicks ? (object)date.Ticks : "2026-12-13 10:20:30");

            var select = db.CreateCommand("select D from T where D = ?");
            select.Bind(date);
            Assert.Equal(date, Assert.Single(select.ExecuteQuery("T"))["D"]);
        }

        [Fact]
        public void TypesANullFirstValueAndABlobFromLaterRowsInBothReaders()
        {
            var db = this.Open();
            // Column A has no declared type and rows 1 and 3 are all NULL, so the first row gives
            // no type. The middle row must still read back as double 2.5 and byte[] {1, 2}, and
            // the NULLs as null.
            db.Execute("create table T (A, B blob)");
            db.Execute("insert into T values (NULL, NULL), (2.5, x'0102'), (NULL, NULL)");
            var expected = new[] { new object[] { null, null }, new object[] { 2.5, new byte[] { 1, 2 } }, new object[] { null, null } };

            var select = db.CreateCommand("select * from T");
            Assert.Equal(expected, select.ExecuteQuery("T").Select(row => row.Values.ToArray()));

            var reused = new object[2];
            // The reusable reader fills the same array for every row, so each row is cloned before
            // the next one overwrites it.
            Assert.Equal(expected, select.ExecuteDeferredQueryWithReusableResultCollection("T", reused).Select(row =>
            {
                Assert.Same(reused, row);
                return (object[])row.Clone();
            }));
        }
    }
}

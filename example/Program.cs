/*
 * Runs an end-to-end demo against a SQLite file, either the given path or a new temp file. It
 * saves, updates and deletes Note entities, and shows that a transaction disposed without Commit
 * discards its insert. It then reads a raw table whose values come back typed by their declared
 * column types. Finally it closes the connection and runs an MvxAsyncronizeCommand, waiting for it
 * to finish; each step prints the table so its effect can be seen.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Cirrious.MvvmCross.Plugins.Sqlite.Droid;
using Cirrious.MvvmCross.ViewModels;

namespace Cirrious.MvvmCross.Plugins.Sqlite.Example
{
    public class Note : IBusinessEntity
    {
        /// <summary>
        /// SQLite assigns the ID on insert; the update, GetItem and DeleteItem calls below use
        /// first.ID after SaveItem has filled it in.
        /// </summary>
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int ID { get; set; }

        public string Text { get; set; }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            var path = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
            Console.WriteLine("Database: " + path);
            ISQLiteConnection db = new SQLiteConnectionWrapper(path);

            db.CreateTable<Note>();
            var first = new Note { Text = "buy milk" };
            db.SaveItem(first);
            db.SaveItem(new Note { Text = "call home" });
            Print(db, "Saved two notes");

            first.Text = "buy oat milk";
            db.SaveItem(first);
            Console.WriteLine("Updated note " + first.ID + ": " + db.GetItem<Note>(first.ID).Text);
            db.DeleteItem<Note>(first.ID);
            Print(db, "Deleted note " + first.ID);

            // Leaving this block without Commit rolls the transaction back, so the next listing
            // does not show the never kept note.
            using (new SqlTransaction(db))
            {
                db.SaveItem(new Note { Text = "never kept" });
            }
            Print(db, "After a transaction disposed without Commit");

            db.Execute("create table if not exists Reading (Taken datetime, Amount decimal(10,2), Done bit, Place varchar(20), Count integer, Raw blob)");
            db.CreateCommand("insert into Reading values (?, ?, ?, ?, ?, ?)", DateTime.Now, 12.5m, true, "north", 3, new byte[] { 1, 2 }).ExecuteNonQuery();
            var select = db.CreateCommand("select * from Reading where Count = ? and Place = @place");
            // Bind(object) fills the positional ? and Bind(name, value) fills @place.
            select.Bind(3);
            select.Bind("@place", "north");
            foreach (var row in select.ExecuteQuery("Reading"))
            {
                Console.WriteLine("Reading:");
                foreach (var column in row)
                    Console.WriteLine("  " + column.Key + " = " + column.Value + " (" + column.Value.GetType().Name + ")");
            }
            db.Close();

            var result = "nothing";
            var command = new MvxAsyncronizeCommand(() => result = "ran on a thread-pool thread: " + Thread.CurrentThread.IsThreadPoolThread);
            command.Execute();
            // Exclude stays nonzero while the action runs on the pool. With no timeout this waits
            // until the command frees itself, and result is read only after that.
            SpinWait.SpinUntil(() => command.Exclude == 0);
            Console.WriteLine("Command is free again; its action " + result);
        }

        private static void Print(ISQLiteConnection db, string title)
        {
            Console.WriteLine(title + ": " + string.Join(", ", db.GetItems<Note>().Select(n => n.ID + " " + n.Text)));
        }
    }
}

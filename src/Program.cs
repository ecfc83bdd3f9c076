using System;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;

namespace StringEqualityTest
{
    class Program
    {
        /// <summary>
        /// The same values are compared twice, first as strings in memory and then as table rows in
        /// the database, so the two printed lists can be set side by side.
        /// </summary>
        static void Main(string[] args)
        {
            // Setup 2 arrays of strings.
            string[] firstArray = new string[] { "A", "B", String.Empty, null };
            // The extra "b" and "B " values exist only in this array, so any match they produce
            // shows how each side treats case and trailing spaces.
            string[] secondArray = new string[] { "A", "D", String.Empty, null, "b", "B " };

            // Compare them in C# - the same query will be used for the EF comparison.
            var q = 
                from x in firstArray
                from y in secondArray
                where x == y
                select new { FirstCode = x, SecondCode = y };

            Console.WriteLine("C# equality");
            foreach (var result in q)
            {
                // In C#, == on strings is ordinal and case-sensitive, and null equals null. This
                // loop therefore prints three pairs: A/A, empty/empty and null/null.
                Console.WriteLine("'{0}' = '{1}'", 
                    result.FirstCode ?? "null",
                    result.SecondCode ?? "null");
            }
            Console.WriteLine();

            // Create a database to work with.
            Database.SetInitializer(new DropCreateDatabaseAlways<DatabaseContext>());

            // Add data to the database.
            using (var ctx = new DatabaseContext())
            {
				var firstTableEntity1 = new FirstEntity(); 
                firstTableEntity1.Code = "A";
                firstTableEntity1.Name = "A";
                ctx.FirstTable.Add(firstTableEntity1);  
                
				var firstTableEntity2 = new FirstEntity(); 
                firstTableEntity2.Code = "B";
                firstTableEntity2.Name = "B";
                ctx.FirstTable.Add(firstTableEntity2);

				var firstTableEntity3 = new FirstEntity(); 
                firstTableEntity3.Code = "";
                firstTableEntity3.Name = "Empty string";
                ctx.FirstTable.Add(firstTableEntity3);

				// A null Code is stored as a missing value rather than as text, so it can be
				// compared with the empty string seeded just above.
				var firstTableEntity4 = new FirstEntity(); 
                firstTableEntity4.Code = null;
                firstTableEntity4.Name = "Null";
                ctx.FirstTable.Add(firstTableEntity4);

				var secondTableEntity1 = new SecondEntity(); 
                secondTableEntity1.Code = "A";
                secondTableEntity1.Name = "A";
                ctx.SecondTable.Add(secondTableEntity1);  

				var secondTableEntity2 = new SecondEntity(); 
                secondTableEntity2.Code = "D";
                secondTableEntity2.Name = "D";
                ctx.SecondTable.Add(secondTableEntity2);

				var secondTableEntity3 = new SecondEntity(); 
                secondTableEntity3.Code = "";
                secondTableEntity3.Name = "Empty string";
                ctx.SecondTable.Add(secondTableEntity3);

				var secondTableEntity4 = new SecondEntity(); 
                secondTableEntity4.Code = null;
                secondTableEntity4.Name = "Null";
                ctx.SecondTable.Add(secondTableEntity4);

				// "b" differs from "B" only in case, so it matches "B" only where the comparison
				// ignores case.
				var secondTableEntity5 = new SecondEntity(); 
                secondTableEntity5.Code = "b";
                secondTableEntity5.Name = "B lowercase";
                ctx.SecondTable.Add(secondTableEntity5);

				// "B " differs from "B" only by a trailing space, so it matches "B" only where
				// trailing spaces are ignored.
				var secondTableEntity6 = new SecondEntity(); 
                secondTableEntity6.Code = "B ";
                secondTableEntity6.Name = "B with trailing space";
                ctx.SecondTable.Add(secondTableEntity6);
                
                // Every row is written in one save before the second context queries them, so the
                // query sees all ten rows.
                ctx.SaveChanges();
            }

            // Compare the data using the same query as the C# comparison done a little 
            // earlier.
            using (var ctx = new DatabaseContext())
            {
                // This keeps the same shape and condition as the in-memory query, so any
                // difference in the printed pairs comes from running the comparison as SQL rather
                // than from the query itself.
                var query = 
                    from x in ctx.FirstTable 
                    from y in ctx.SecondTable
                    where x.Code == y.Code
                    select new { FirstCode = x.Code, FirstName = x.Name, SecondCode = y.Code, SecondName = y.Name };

                // This writes the generated SQL to the debug output, so the translated equality
                // test can be inspected next to the results.
                Debug.WriteLine(query.ToString());

                Console.WriteLine("Entity Framework equality");
                foreach (var result in query)
                {
                    Console.WriteLine("'{0}' = '{1}', {2}", 
                        result.FirstCode ?? "null",
                        result.SecondCode ?? "null",
						result.SecondName);
                }
            }

            // Wait for user input so the console remains open.
            Console.WriteLine("Press Enter to exit...");
            Console.ReadLine();
        }

        /// <summary>
        /// Example entity used by the testing tables.
        /// </summary>
        public class TestEntity
        {
            /// <summary>
            /// Unique identifier for the entity.
            /// </summary>
            [Key]
            public int Id { get; set; }

            /// <summary>
            /// A code, maybe unique or maybe not.
            /// </summary>
            public string Code { get; set; }

            /// <summary>
            /// The name.
            /// </summary>
            public string Name { get; set; }
        }

		/// <summary>
		/// FirstEntity and SecondEntity add nothing to TestEntity; they exist so that each maps to
		/// its own table.
		/// </summary>
		public class FirstEntity : TestEntity
		{
		}

		public class SecondEntity : TestEntity
		{
		}

        /// <summary>
        /// Structure of the testing database.
        /// </summary>
        public class DatabaseContext : DbContext
        {
            /// <summary>
            /// The connection string named here must be present in the application's config file.
            /// </summary>
            public DatabaseContext()
                : base("name=StringEqualityTestConnection")
            { }

            /// <summary>
            /// The first testing table.
            /// </summary>
            public DbSet<FirstEntity> FirstTable { get; set; }

            /// <summary>
            /// The second testing table.
            /// </summary>
            public DbSet<SecondEntity> SecondTable { get; set; }
        }
    }
}

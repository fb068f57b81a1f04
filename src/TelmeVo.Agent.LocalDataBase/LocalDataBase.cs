using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using TelmeVo.Agent.LocalDataBase.Models;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using static Core.Constants.Constants;

namespace TelmeVo.Agent.LocalDataBase
{
    /// <summary>
    /// Represents the database connection to the local instance of TelmeVo. This is a one to one database operation in
    /// terms of type, if you need to create database collection for two tables in the same database, create a base class
    /// for both tables, then implement the db collection based on the base collection. 
    /// </summary>
    public class LocalDataBase : DbContext, ILocalDataBase
    {
        /// <summary>
        /// Only set by the string constructor; when the options constructor is used it stays null
        /// and OnConfiguring returns early because the options are already configured.
        /// </summary>
        private string _connectionString;

        /// <summary>
        /// The local instance of the user database table.
        /// </summary>
        public DbSet<UserInfo> UserInfo { get; set; }

        /// <summary>
        /// The local instance of the messages database table.
        /// </summary>
        public DbSet<Message> Messages { get; set; }

        /// <summary>
        /// The local instance of the security groups database table.
        /// </summary>
        public DbSet<SecurityGroupMember> SecurityGroups { get; set; }

        /// <summary>
        /// The local instance of the domain policy from Active Directory.
        /// </summary>
        public DbSet<DomainPolicy> DomainPolicy { get; set; }

        public DbSet<ElevationRequest> ElevationRequests { get; set; }

        /// <summary>
        /// Static, so one gate covers every LocalDataBase instance in the process. Reads, adds and
        /// saves all wait on it, so no two of them run at the same time; Remove and
        /// RemoveCollection never take it.
        /// </summary>
        private static readonly SemaphoreSlim _gate = new(1, 1);

        /// <summary>
		/// Sets the location of the database file path needed to connect to the database.
		/// </summary>
		/// <param name="connectionString"></param>
		public LocalDataBase(string connectionString)
        {
            // The directory is created up front because SQLite creates the database file but not
            // its parent folders.
            string profilePath = AppDataSystemProfile;
            if (!Directory.Exists(profilePath))
                Directory.CreateDirectory(profilePath);
            // The caller's connection string is a format template, and {0} is replaced with the
            // profile folder. For example, "Data Source={0}\\local.db" becomes that folder path
            // followed by \\local.db.
            _connectionString = string.Format(connectionString, profilePath);
        }

        /// <summary>
        /// Represents the constructor that the database context should use to connect to the database.
        /// This constructor is used by the runtime (e.g., via dependency injection or service provider)
        /// and lets EF Core configure the database provider and connection options.
        /// </summary>
        /// <param name="options">Contains the database context configuration, such as the provider, connection string, and logging settings</param>
        public LocalDataBase(DbContextOptions<LocalDataBase> options)
            : base(options)
        {
        }

        /// <summary>
		/// Creates the database
		/// </summary>
		/// <returns></returns>
		public bool CreateDatabase()
        {
            // Returns false if the database already exists. EnsureCreated never alters an existing
            // schema, so tables added to the model later are not created in an old file.
            return Database.EnsureCreated();
        }

        /// <summary>
		/// Deletes the entire database
		/// </summary>
		/// <returns></returns>
		public bool DeleteDatabase()
        {
            // Removes the whole database file, with every table in it. Returns false if there was
            // nothing to delete.
            return Database.EnsureDeleted();
        }

        /// <summary>
        /// Saves all changes made to the database to disk, ensuring all pending updates
        /// are persisted to the data store.
        /// </summary>
        /// <param name="cancellationToken">Token to cancel the asynchronous operation</param>
        /// <returns>Number of affected rows</returns>
        public async Task<int> SaveAllChangesAsync(CancellationToken cancellationToken = default)
        {
            // The cancellation token is not passed to WaitAsync, so a caller waiting for the gate
            // cannot cancel the wait. The token only takes effect once the save has started.
            await _gate.WaitAsync();
            try
            {
                return await SaveChangesAsync(cancellationToken);
            }
            finally
            {
                // Released in finally so that a failed or cancelled save does not leave the gate
                // held and block every later read, add and save.
                _gate.Release();
            }
        }

        /// <summary>
		/// This is the opening connection to the database.
		/// </summary>
		protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // Options passed in through the options constructor take priority, and the stored
            // connection string is ignored.
            if (optionsBuilder.IsConfigured is true)
                return;

            optionsBuilder.UseSqlite(_connectionString);
            base.OnConfiguring(optionsBuilder);
        }

        /// <summary>
		/// Configures the database schema after it has been created.
		/// </summary>
		/// <param name="modelBuilder"></param>
		protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Create an index
            modelBuilder.Entity<UserInfo>()
                 .HasIndex(u => u.Id)
                 .HasName("By_UserId");

            // Not unique, so the same SID can appear in more than one row. Callers looking up by
            // SID should expect that.
            modelBuilder.Entity<UserInfo>()
                 .HasIndex(u => u.SID)
                 .HasName("By_SID");

            // This index is only part of the EF model. A table made by
            // CreateElevationRequestsTable gets no By_AccountSID index.
            modelBuilder.Entity<ElevationRequest>()
                 .HasIndex(u => u.AccountSID)
                 .HasName("By_AccountSID");
        }

        /// <summary>
        /// Creates the ElevationRequests table by hand for database files made before it was in the
        /// model, since EnsureCreated skips databases that already exist. The column names and
        /// types here must be kept in line with the ElevationRequest class.
        /// </summary>
        public void CreateElevationRequestsTable()
        {
            DbConnection conn = Database.GetDbConnection();
            try
            {
                // Opening the connection is inside the try, so if Open fails, the finally still
                // calls Close, which does nothing on a connection that is not open.
                conn.Open();
                using DbCommand cmd = conn.CreateCommand();

                // Create the table if it doesn't exist
                cmd.CommandText = @"
                    CREATE TABLE IF NOT EXISTS ElevationRequests (
                        RequestId TEXT PRIMARY KEY,
                        AccountSID TEXT,
                        ActivatedAt DATETIME,
                        Duration INTEGER,
                        CompletedAt DATETIME
                    );";

                // Because of IF NOT EXISTS, running this again is harmless. It also means an
                // existing table with different columns is left unchanged.
                cmd.ExecuteNonQuery();
            }
            finally
            {
                // This closes the connection shared with the context, even if it was already open
                // before this call.
                conn.Close();
            }
        }

        /// <summary>
		/// Finds one collection item in the database by using the specified expression to identify
		/// the entity. This overload asynchronously searches using a supplied collection type and 
		/// returns the first element in the sequence that satisfies the condition.
		/// It returns null if there is no element.
		/// </summary>
		public async Task<U> Find<T, U>(T t, Expression<Func<U, bool>> predicate) where T : DbSet<U> where U : class
        {
            // Every read waits behind pending saves and other reads, because they all use the one
            // gate.
            await _gate.WaitAsync();

            try
            {
                // Returns null when no row matches the predicate. If more than one row matches,
                // the row returned depends on the order SQLite gives.
                return await t.FirstOrDefaultAsync(predicate);
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
		/// Finds collections in the database by using the specified expression to identify
		/// the entity. This overload asynchronously searches using a supplied collection type and 
		/// returns multiple items in the sequence that satisfies the condition.
		/// </summary>
		public async Task<IEnumerable<U>> FindAll<T, U>(T t, Expression<Func<U, bool>> predicate) where T : DbSet<U> where U : class
        {
            await _gate.WaitAsync();

            try
            {
                // Runs the query in full under the gate. An empty list is returned when nothing
                // matches, never null.
                return await t.Where(predicate).ToListAsync();
            }
            finally
            {
                _gate.Release();
            }
        }


        /// <summary>
		/// Adds the specified users to the specified database collection. Note, this does not
		/// save the changes to the database.
		/// </summary>
		/// <seealso cref="Database.SaveChanges()"/>
		public async Task AddCollection<T, U>(T t, IEnumerable<U> collection) where T : DbSet<U> where U : class
        {
            await _gate.WaitAsync();
            try
            {
                // This only starts tracking the new entities. They are written only by a later
                // SaveAllChangesAsync call, and any key clash shows up at that point.
                await t.AddRangeAsync(collection);
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
		/// Adds the specified user to the specified database collection. Note, this does not
		/// save the changes to the database.
		/// </summary>
		/// <seealso cref="Database.SaveChanges()"/>
		public async Task Add<T, U>(T t, U item) where T : DbSet<U> where U : class
        {
            await _gate.WaitAsync();
            try
            {
                // Tracking the same key twice in one context throws here, before anything is
                // saved.
                await t.AddAsync(item);
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
		/// Removes the specified user from the specified database collection. Note, this does not
		/// save the changes to the database.
		/// </summary>
		/// <seealso cref="Database.SaveChanges()"/>
		public void Remove<T, U>(T t, U item) where T : DbSet<U> where U : class
        {
            // Marks the entity for deletion without taking the gate. A removal that runs while
            // another thread is adding to or saving the same context is not guarded.
            t.Remove(item);
        }

        /// <summary>
		/// Removes the specified users from the specified database collection. Note, this does not
		/// save the changes to the database.
		/// </summary>
		/// <seealso cref="Database.SaveChanges()"/>
		public void RemoveCollection<T, U>(T t, IEnumerable<U> collection) where T : DbSet<U> where U : class
        {
            // An empty collection is a no-op. The rows are only deleted on the next save.
            t.RemoveRange(collection);
        }

        /// <summary>
		/// Returns the entire user database.
		/// </summary>
		/// <returns></returns>
		public async Task<IEnumerable<U>> GetAll<T, U>(T t) where T : DbSet<U> where U : class
        {
            await _gate.WaitAsync();

            try
            {
                // Loads every row of the set into memory at once.
                return await t.ToListAsync();
            }
            finally
            {
                _gate.Release();
            }
        }
    }
}

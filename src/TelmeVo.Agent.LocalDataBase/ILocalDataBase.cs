using Microsoft.EntityFrameworkCore;
using TelmeVo.Agent.LocalDataBase.Models;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace TelmeVo.Agent.LocalDataBase
{
    /// <summary>
    /// Represents the database interface.
    /// </summary>
    public interface ILocalDataBase : IDisposable
    {
        /// <summary>
        /// Creates the database
        /// </summary>
        /// <returns></returns>
        bool CreateDatabase();

        /// <summary>
        /// Creates the elevation requests database
        /// </summary>
        void CreateElevationRequestsTable();

        /// <summary>
        /// Deletes the entire database
        /// </summary>
        /// <returns></returns>
        bool DeleteDatabase();

        /// <summary>
        /// The interface exposes the DbSets directly, so callers can query them without going
        /// through the gate.
        /// </summary>
        DbSet<UserInfo> UserInfo { get; set; }

        /// <summary>
        /// The same applies to Messages: a direct query here is not serialised with saves.
        /// </summary>
        DbSet<Message> Messages { get; set; }

        /// <summary>
        /// Rows are written through Add or AddCollection and only saved by SaveAllChangesAsync.
        /// </summary>
        DbSet<SecurityGroupMember> SecurityGroups { get; set; }

        /// <summary>
        /// The DomainPolicy table holds at most one row for each DistinguishedName.
        /// </summary>
        DbSet<DomainPolicy> DomainPolicy { get; set; }

        /// <summary>
        /// Files created before this table existed need CreateElevationRequestsTable to be called
        /// first.
        /// </summary>
        DbSet<ElevationRequest> ElevationRequests { get; set; }

        /// <summary>
        /// Saves all changes made to the database to disk, ensuring all pending updates
        /// are persisted to the data store.
        /// </summary>
        /// <param name="cancellationToken">Token to cancel the asynchronous operation</param>
        /// <returns>Number of affected rows</returns>
        Task<int> SaveAllChangesAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Returns the entire user database.
        /// </summary>
        /// <returns></returns>
        Task<IEnumerable<U>> GetAll<T, U>(T t) where T : DbSet<U> where U : class;

        /// <summary>
        /// Finds one collection item in the database by using the specified expression to identify
        /// the entity. This overload asynchronously searches using a supplied collection type and 
        /// returns the first element in the sequence that satisfies the condition.
        /// It returns null if there is no element.
        /// </summary>
        Task<U> Find<T, U>(T t, Expression<Func<U, bool>> predicate) where T : DbSet<U> where U : class;

        /// <summary>
        /// Finds collections in the database by using the specified expression to identify
        /// the entity. This overload asynchronously searches using a supplied collection type and 
        /// returns multiple items in the sequence that satisfies the condition.
        /// </summary>
        Task<IEnumerable<U>> FindAll<T, U>(T t, Expression<Func<U, bool>> predicate) where T : DbSet<U> where U : class;


        /// <summary>
        /// Adds the specified users to the specified database collection. Note, this does not
        /// save the changes to the database.
        /// </summary>
        /// <seealso cref="Database.SaveChanges()"/>
        Task AddCollection<T, U>(T t, IEnumerable<U> collection) where T : DbSet<U>
            where U : class;

        /// <summary>
        /// Adds the specified user to the specified database collection. Note, this does not
        /// save the changes to the database.
        /// </summary>
        /// <seealso cref="Database.SaveChanges()"/>
        Task Add<T, U>(T t, U item) where T : DbSet<U> where U : class;

        /// <summary>
        /// Removes the specified user from the specified database collection. Note, this does not
        /// save the changes to the database.
        /// </summary>
        /// <seealso cref="Database.SaveChanges()"/>
        void Remove<T, U>(T t, U item) where T : DbSet<U> where U : class;

        /// <summary>
        /// Removes the specified users from the specified database collection. Note, this does not
        /// save the changes to the database.
        /// </summary>
        /// <seealso cref="Database.SaveChanges()"/>
        void RemoveCollection<T, U>(T t, IEnumerable<U> collection) where T : DbSet<U>
            where U : class;
    }
}

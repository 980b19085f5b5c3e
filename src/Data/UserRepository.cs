/*
 * Reads and rewrites user records in a SQLite table whose rows hold a numeric id, a GUID and the
 * user serialized as JSON. Every access holds the base class WriteLock, in read mode for listing
 * and write mode for the update. The database path is fixed at construction.
 */
using Emby.Data;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Serialization;
using MediaBrowser.Model.Users;
using SQLitePCL.pretty;
using System;
using System.Collections.Generic;

namespace MBBackup.Data
{
    public class UserRepository : BaseSqliteRepository, IDisposable
    {
        private static readonly ReadOnlyMemory<byte> UpdateUserBytes = GetBytes("update LocalUsersv2 set data=@data where Id=@InternalId");

        private readonly IJsonSerializer _jsonSerializer;

        protected override bool EnableSingleConnection => true;

        public UserRepository(ILogger logger, IJsonSerializer json, string dbFilePath)
            : base(logger)
        {
            _jsonSerializer = json;

            DbFilePath = dbFilePath;
        }

        public List<User> RetrieveAllUsers()
        {
            var list = new List<User>();

            using (WriteLock.Read())
            {
                using (var connection = CreateConnection(true))
                {
                    using (var statement = PrepareStatement(connection, "select id,guid,data from LocalUsersv2"))
                    {
                        foreach (var row in statement.ExecuteQuery())
                        {
                            list.Add(GetUser(row));
                        }
                    }
                }
            }

            return list;
        }

        private User GetUser(IResultSet row)
        {
            // Column order follows the select in RetrieveAllUsers: 0 is id, 1 is guid and 2 is the
            // JSON blob.
            long internalId = row.GetInt64(0);
            Guid guid = row.GetGuid(1);

            ReadOnlySpan<byte> userBytes = row.GetBlob(2);

            var user = _jsonSerializer.DeserializeFromBytes<User>(userBytes);
            // The ids from the row columns overwrite whatever the JSON carried, so the table
            // columns decide identity.
            user.InternalId = internalId;
            user.Id = guid;

            return user;
        }

        public void UpdateUser(User user)
        {
            using (WriteLock.Write())
            {
                using (var connection = CreateConnection(false))
                {
                    // The update runs in a transaction; any exception rolls it back and is
                    // rethrown to the caller.
                    connection.BeginTransaction(TransactionMode);
                    try
                    {
                        using (var statement = connection.PrepareStatement(UpdateUserBytes.Span))
                        {
                            int index = 0;

                            var serialized = _jsonSerializer.SerializeToString(user);

                            statement.TryBind(index++, serialized);
                            // If no row has this InternalId, the update changes nothing and no
                            // error is raised here.
                            statement.TryBind(index++, user.InternalId);

                            statement.MoveNext();
                        }

                        connection.CommitTransaction();
                    }
                    catch (Exception)
                    {
                        connection.RollbackTransaction();
                        throw;
                    }
                }
            }
        }
    }
}

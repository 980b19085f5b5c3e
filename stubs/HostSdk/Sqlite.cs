// Stand-in for the media server's plug-in SDK: its base SQLite repository and the small statement
// layer the repository uses, over SQLitePCLRaw. Statements bind by 0-based position; guids are
// 16-byte blobs.
using MediaBrowser.Model.Logging;
using SQLitePCL;
using SQLitePCL.pretty;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace SQLitePCL.pretty
{
    public enum TransactionMode
    {
        Deferred,
        Immediate,
        Exclusive
    }

    public interface IResultSet
    {
        long GetInt64(int index);
        Guid GetGuid(int index);
        ReadOnlySpan<byte> GetBlob(int index);
    }

    public sealed class DatabaseConnection : IDisposable
    {
        private readonly sqlite3 _db;

        static DatabaseConnection()
        {
            Batteries_V2.Init();
        }

        public DatabaseConnection(string path, bool isReadOnly)
        {
            var flags = isReadOnly ? raw.SQLITE_OPEN_READONLY : raw.SQLITE_OPEN_READWRITE | raw.SQLITE_OPEN_CREATE;
            var rc = raw.sqlite3_open_v2(path, out _db, flags, null);
            if (rc != raw.SQLITE_OK)
            {
                var message = raw.sqlite3_errmsg(_db).utf8_to_string();
                _db.Dispose();
                throw new InvalidOperationException(message + ": " + path);
            }
        }

        internal void Check(int rc)
        {
            if (rc != raw.SQLITE_OK && rc != raw.SQLITE_ROW && rc != raw.SQLITE_DONE)
            {
                throw new InvalidOperationException(raw.sqlite3_errmsg(_db).utf8_to_string());
            }
        }

        public void Execute(string sql)
        {
            Check(raw.sqlite3_exec(_db, sql));
        }

        public void BeginTransaction(TransactionMode mode)
        {
            Execute("begin " + mode.ToString().ToLowerInvariant());
        }

        public void CommitTransaction()
        {
            Execute("commit");
        }

        public void RollbackTransaction()
        {
            Execute("rollback");
        }

        public Statement PrepareStatement(string sql)
        {
            return PrepareStatement(Encoding.UTF8.GetBytes(sql));
        }

        public Statement PrepareStatement(ReadOnlySpan<byte> sql)
        {
            Check(raw.sqlite3_prepare_v2(_db, sql, out var stmt));
            return new Statement(this, stmt);
        }

        public void Dispose()
        {
            _db.Dispose();
        }
    }

    public sealed class Statement : IResultSet, IDisposable
    {
        private readonly DatabaseConnection _connection;
        private readonly sqlite3_stmt _stmt;

        internal Statement(DatabaseConnection connection, sqlite3_stmt stmt)
        {
            _connection = connection;
            _stmt = stmt;
        }

        public void TryBind(int index, string value)
        {
            _connection.Check(raw.sqlite3_bind_text(_stmt, index + 1, value));
        }

        public void TryBind(int index, long value)
        {
            _connection.Check(raw.sqlite3_bind_int64(_stmt, index + 1, value));
        }

        public void TryBind(int index, Guid value)
        {
            _connection.Check(raw.sqlite3_bind_blob(_stmt, index + 1, value.ToByteArray()));
        }

        /// <summary>Steps once; true while a row is ready.</summary>
        public bool MoveNext()
        {
            var rc = raw.sqlite3_step(_stmt);
            _connection.Check(rc);
            return rc == raw.SQLITE_ROW;
        }

        public IEnumerable<IResultSet> ExecuteQuery()
        {
            while (MoveNext())
            {
                yield return this;
            }
        }

        public long GetInt64(int index)
        {
            return raw.sqlite3_column_int64(_stmt, index);
        }

        public Guid GetGuid(int index)
        {
            return new Guid(GetBlob(index));
        }

        public ReadOnlySpan<byte> GetBlob(int index)
        {
            return raw.sqlite3_column_blob(_stmt, index);
        }

        public void Dispose()
        {
            _stmt.Dispose();
        }
    }
}

namespace Emby.Data
{
    public abstract class BaseSqliteRepository : IDisposable
    {
        protected BaseSqliteRepository(ILogger logger)
        {
            Logger = logger;
        }

        protected ILogger Logger { get; }

        protected string DbFilePath { get; set; }

        protected virtual bool EnableSingleConnection => false;

        protected TransactionMode TransactionMode => TransactionMode.Deferred;

        protected ReaderWriterLockSlim WriteLock { get; } = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        protected static ReadOnlyMemory<byte> GetBytes(string sql)
        {
            return Encoding.UTF8.GetBytes(sql);
        }

        protected DatabaseConnection CreateConnection(bool isReadOnly)
        {
            return new DatabaseConnection(DbFilePath, isReadOnly);
        }

        protected Statement PrepareStatement(DatabaseConnection connection, string sql)
        {
            return connection.PrepareStatement(sql);
        }

        public void Dispose()
        {
            WriteLock.Dispose();
        }
    }

    /// <summary>Read() and Write() take the lock until the returned object is disposed.</summary>
    public static class LockExtensions
    {
        public static IDisposable Read(this ReaderWriterLockSlim rwLock)
        {
            rwLock.EnterReadLock();
            return new Releaser(rwLock.ExitReadLock);
        }

        public static IDisposable Write(this ReaderWriterLockSlim rwLock)
        {
            rwLock.EnterWriteLock();
            return new Releaser(rwLock.ExitWriteLock);
        }

        private sealed class Releaser : IDisposable
        {
            private readonly Action _release;

            public Releaser(Action release)
            {
                _release = release;
            }

            public void Dispose()
            {
                _release();
            }
        }
    }
}

/*
 * Hands out lazily opened NHibernate sessions for one unit of work: one on the master database
 * and, when a read database is configured, one on the read database, each with a transaction
 * begun. Current chooses between them. No HTTP context means master, and a CurrentWrite call keeps
 * Current on master for the rest of the manager's life. Endpoints marked AllowReadOnlyMode, or
 * global read-only mode, get the read session. Commit, Rollback and Cleanup act on whichever
 * sessions exist, and Cleanup and Dispose commit any current transaction before closing.
 */
using ValdeRo.Config;
using ValdeRo.Model.NH;
using Quaratia.Cloud.Profiling;
using Microsoft.AspNetCore.Http;
using NHibernate;
using System;

namespace zalledor.Utils;

/// <summary>
/// Should be attached as transient.
/// </summary>
public class DbSessionManager : IDisposable
{
    /// <summary>
    /// Current treats a missing accessor the same as a missing HTTP context.
    /// </summary>
    private readonly IHttpContextAccessor? _HttpContextAccessor;
    private readonly IDbSessionFactory _DbSessionFactory;

    /// <summary>
    /// Indicates if current request type requires WriteDb usage from start.
    /// </summary>
    private bool? _ForceWriteDbSession;

    /// <summary>
    /// Each session is created on first use and then reused. The accessors begin a new transaction
    /// when GetCurrentTransaction reports none.
    /// </summary>
    private ISession? _ReadSession;
    private ISession? _MasterSession;
    private bool _IsDisposed = false;


    public DbSessionManager(
        IDbSessionFactory dbSessionFactory,
        IHttpContextAccessor httpContextAccessor)
    {
        _DbSessionFactory = dbSessionFactory;
        _HttpContextAccessor = httpContextAccessor;
    }


    /// <summary>
    /// Cleanup commits and closes both sessions before the manager is marked disposed. After that,
    /// each session accessor throws ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        Cleanup();
        _ReadSession?.Dispose();
        _MasterSession?.Dispose();
        _IsDisposed = true;
    }
    private void EnsureNotDisposed()
    {
        ObjectDisposedException.ThrowIf(_IsDisposed, nameof(DbSessionManager));
    }


    public ISession? Current()
    {
        EnsureNotDisposed();

        HttpContext? context = _HttpContextAccessor?.HttpContext;

        if (context is null) // no http context
        {
            return CurrentMaster();
        }

        // A write already taken in this manager wins over the endpoint's read-only allowance.
        // Later reads then use the same master session and see its uncommitted changes.
        if (ShouldUseWriteDb())
        {
            return CurrentWrite();
        }

        bool useReadDb = ShouldUseReadDb(context);
        if (!useReadDb)
        {
            return CurrentWrite();
        }
        return CurrentRead();
    }

    public static bool ShouldUseReadDb(HttpContext httpContext)
    {
        // Global read-only mode sends every request to the read session. Otherwise only endpoints
        // with AllowReadOnlyModeAttribute use it, and requests with no matched endpoint use the
        // write session.
        if (AxConfig.Current.ReadOnlyMode) // Db is in read-only mode.
        {
            return true;
        }

        var endpoint = httpContext.GetEndpoint();
        if (endpoint is null)
        {
            return false;
        }

        bool allowReadOnly = endpoint.Metadata
                                     .GetMetadata<AllowReadOnlyModeAttribute>() != null;
        return allowReadOnly;
    }

    public bool ShouldUseWriteDb()
    {
        // In read-only mode this is false, so Current never reaches CurrentWrite there and cannot
        // throw from it.
        if (AxConfig.Current.ReadOnlyMode) // Db is in read-only mode.
        {
            return false;
        }

        return _ForceWriteDbSession ?? false;
    }

    public ISession? CurrentRead()
    {
        EnsureNotDisposed();

        // Without a read database the master session is returned instead, and the write-forced
        // flag is not set.
        if (!AxConfig.Current.HasReadDbDefined)
        {
            return CurrentMaster();
        }

        if (_ReadSession != null)
        {
            var txn = _ReadSession.GetCurrentTransaction();
            if (txn == null)
            {
                _ReadSession.BeginTransaction();
            }

            return _ReadSession;
        }

        // The timing step covers only first-time creation, because later calls return above it.
        using var step = Timing.Step(nameof(CurrentRead));

        _ReadSession = _DbSessionFactory.CreateReadSession();
        _ReadSession.BeginTransaction();

        NameSession(_ReadSession, "Read");
        return _ReadSession;
    }

    public ISession? CurrentWriteOptional()
    {
        // Returns null in read-only mode instead of throwing.
        if (AxConfig.Current.ReadOnlyMode)
        {
            return null;
        }
        return CurrentWrite();
    }

    /// <summary>
    /// Throws if Quaratia is in read-only mode.
    /// </summary>
    /// <returns></returns>
    /// <exception cref="InvalidOperationException"></exception>
    public ISession? CurrentWrite()
    {
        if (AxConfig.Current.ReadOnlyMode)
        {
            throw new InvalidOperationException("Cannot create write session in read-only mode.");
        }
        // Nothing resets this flag, not even Cleanup.
        _ForceWriteDbSession = true;
        return CurrentMaster();
    }

    private ISession? CurrentMaster()
    {
        EnsureNotDisposed();

        if (_MasterSession is not null)
        {
            var txn = _MasterSession.GetCurrentTransaction();
            if (txn == null)
            {
                _MasterSession.BeginTransaction();
            }

            return _MasterSession;
        }

        using (Timing.Step(nameof(CurrentWrite)))
        {
            using (Timing.Step("CreateSession"))
            {
                _MasterSession = _DbSessionFactory.CreateSession();
            }

            using (Timing.Step("BeginTransaction"))
            {
                _MasterSession.BeginTransaction();
            }

            NameSession(_MasterSession, "Master");
        }

        return _MasterSession;
    }

    public void Commit()
    {
        // The master session commits first. If its commit throws, the read session is left
        // untouched.
        if (_MasterSession is not null)
        {
            CommitSession(_MasterSession);
        }
        if (_ReadSession != null)
        {
            CommitSession(_ReadSession);
        }
    }

    public void Rollback()
    {
        if (_MasterSession is not null)
        {
            RollbackSession(_MasterSession);
        }
        if (_ReadSession != null)
        {
            RollbackSession(_ReadSession);
        }
    }

    public void Cleanup()
    {
        // Commits rather than rolls back, then disposes and clears each session so that the next
        // accessor call opens a fresh one.
        if (_MasterSession is not null)
        {
            CommitSession(_MasterSession);
            _MasterSession.Dispose();
            _MasterSession = null;
        }
        if (_ReadSession != null)
        {
            CommitSession(_ReadSession);
            _ReadSession.Dispose();
            _ReadSession = null;
        }
    }


    private static void NameSession(ISession session, string description)
    {
    }

    private static void RollbackSession(ISession session)
    {
        // Does nothing when the session has no current transaction.
        ITransaction txn = session.GetCurrentTransaction();
        if (txn != null)
        {
            txn.Rollback();
        }
    }

    private static void CommitSession(ISession session)
    {
        ITransaction txn = session.GetCurrentTransaction();
        if (txn != null)
        {
            txn.Commit();
        }
    }
}

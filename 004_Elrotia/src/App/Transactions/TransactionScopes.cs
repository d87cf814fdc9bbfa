/*
 * Wraps an AutoCAD Transaction in an IDisposable, so that disposing the wrapper, such as at the
 * end of a using block, commits the transaction.
 */
namespace App.Transactions;

using System;
using Autodesk.AutoCAD.DatabaseServices;

internal static class TransactionScopes
{
    /// <summary>
    /// İşlemi otomatik olarak kaydeden güvenli transaction sarmalayıcı.
    /// </summary>
    public static IDisposable CreateCommitScope(Transaction tr)
    {
        return new CommitScope(tr);
    }

    private sealed class CommitScope : IDisposable
    {
        private Transaction _tr;

        public CommitScope(Transaction tr) => _tr = tr;

        public void Dispose()
        {
            var tr = _tr;
            // Clearing the field first makes any later Dispose call return early, so Commit runs
            // at most once per scope.
            _tr = null;
            if (tr == null) return;
            try
            {
                // A transaction that is already disposed is skipped rather than committed.
                if (!tr.IsDisposed) tr.Commit();
            }
            catch
            {
            }
        }
    }
}

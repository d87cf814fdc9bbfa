namespace Obvovio.Core.Support;

/// <summary>An error meant for the user as it is: shown, not reported to the error journal.</summary>
public sealed class UserMessageException : Exception
{
    public UserMessageException(string message) : base(message) { }

    /// <summary>True when the exception or one it wraps is a user message.</summary>
    public static bool Is(Exception? ex)
    {
        for (; ex != null; ex = ex.InnerException)
            if (ex is UserMessageException || ex is AggregateException a && a.InnerExceptions.Any(Is)) return true;
        return false;
    }
}

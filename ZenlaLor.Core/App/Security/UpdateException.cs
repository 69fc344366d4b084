namespace App.Security;

/// <summary>An update step that failed.</summary>
public sealed class UpdateException : Exception
{
    /// <summary>
    /// Carries only a message; there is no inner exception.
    /// </summary>
    public UpdateException(string message)
        : base(message)
    {
    }
}

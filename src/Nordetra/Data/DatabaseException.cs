/*
 * Data-layer exceptions: DatabaseException wraps a message and an optional cause, and
 * DuplicateKeyException is its subtype for duplicate keys, catchable on its own.
 */
namespace Nordetra.Data
{
  using System;

  public class DatabaseException : Exception
  {
    public DatabaseException(string message)
      : base(message)
    {
    }

    public DatabaseException(string message, Exception innerException)
      : base(message, innerException)
    {
    }
  }

  public class DuplicateKeyException : DatabaseException
  {
    public DuplicateKeyException(string message, Exception innerException)
      : base(message, innerException)
    {
    }
  }
}

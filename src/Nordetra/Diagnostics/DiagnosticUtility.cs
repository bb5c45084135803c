/*
 * Wraps a TraceSource so that each event goes out as one message: the formatted text, then the
 * exception, then key=value data lines. HelpThrow traces an exception and hands it back for the
 * caller to throw.
 */
namespace Nordetra.Diagnostics
{
  using System;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.Linq;

  public class DiagnosticUtility
  {
    private TraceSource _source;

    public DiagnosticUtility(TraceSource source)
    {
      _source = source;
    }

    public void Trace(TraceEventType eventType, int id, Exception exception, IDictionary<string, string> data, string format, params object[] args)
    {
      // With no format, the args are just joined by spaces; this is how HelpThrow passes the
      // exception message.
      var message = format == null ? String.Join(" ", args) : String.Format(format, args);

      if (exception != null)
      {
        message += Environment.NewLine + exception;
      }

      if (data != null && data.Count != 0)
      {
        message += Environment.NewLine + String.Join(Environment.NewLine, data.Select(pair => pair.Key + "=" + pair.Value));
      }

      _source.TraceEvent(eventType, id, message);
    }

    public T HelpThrow<T>(TraceEventType eventType, T exception) where T : Exception
    {
      Trace(eventType, 0, exception, null, null, exception.Message);
      return exception;
    }
  }
}

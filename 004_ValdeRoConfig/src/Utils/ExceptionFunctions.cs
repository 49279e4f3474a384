using System;
using System.Text;

namespace ValdeRo.Config.Utils {
  public static class ExceptionFunctions {
    /// <summary>
    /// Writes the outer exception, then each inner exception down the chain, numbered from 0.
    /// </summary>
    public static string GetFullExceptionString(this Exception ex) {
      //Attempt to get a full exception message log
      var error = new StringBuilder();
      error.AppendException(ex);

      //Print out the full inner exception stack
      var inner = ex.InnerException;
      var depth = 0;
      while (inner != null) {
        error.AppendLine();
        error.AppendLine($"========== Beg Inner Exception: {depth} ==========");
        error.AppendException(inner);
        error.AppendLine($"========== End Inner Exception: {depth} ==========");

        //For some reason, parts of the LogError don't seem to include the full call stack, so if this stack differs then it needs to be appended
        try {
          // ToString can run overridden code that throws. Such failures are ignored so the rest of
          // the log is still built.
          var str = inner.ToString();
          if (!str.Contains("Trace:" + Environment.NewLine + "unknown:")) {
            error.AppendLine();
            error.AppendLine($"========== Beg Wrapped Inner Exception {depth} ==========");
            error.AppendLine(str);
            error.AppendLine();
            error.AppendLine(ex.StackTrace);
            error.AppendLine($"========== End Wrapped Inner Exception {depth} ==========");
          }
        } catch (Exception) {
          //Ignore error
        }

        inner = inner.InnerException;
        depth++;
      }
      return error.ToString();
    }

    private static void AppendException(this StringBuilder error, Exception ex) {
      error.AppendLine("Message: " + ex.Message);
      error.AppendLine("Type: " + ex.GetType());
      error.AppendLine("Source: " + ex.Source);
      error.AppendLine();
      error.AppendLine(ex.StackTrace);
    }

    public static void CheckNull(object value, string name) {
      if (value == null) {
        // The message names the value, but the exception is a NullReferenceException rather than
        // an ArgumentNullException.
        throw new NullReferenceException($"{name} is null");
      }
    }
  }
}

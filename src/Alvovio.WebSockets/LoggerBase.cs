/*
 * Formats log messages and passes them on. Each Log call hands a type, text and source to the
 * delegate supplied at construction, and the default source fills in a missing one. The enabled
 * severity flags and the severity level come from delegates that are re-read on every query, so
 * they can change while the logger lives. LogException builds a multi-line report through
 * BuildExceptionMessage, which stacks the header, the inner-exception chain, the call site, the
 * Windows user and AppDomain, and any current ASP.NET or WCF request details. The user-name lookup
 * reuses one buffer per thread.
 */
using System;
using System.Diagnostics;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceModel;
using System.Text;
using System.Web;
using System.Data.SqlClient;

namespace Alvovio.WebSockets
{
    public class LoggerBase : ILogger
    {
        private readonly Func<LogType> _getSeverity;
        private readonly Func<int> _getSeverityLevel;
        private readonly string _defaultSource;
        private readonly Action<LogType, string, string> _log;

        #region User and HttpRequest capture

        private const int MaxOperationMessageText = 4096; // this should be enough to hold OperationMessage.ToString

        /// <summary>
        /// Created lazily through UserNameBuffer because a [ThreadStatic] field initializer would
        /// run on one thread only. Each thread gets its own 1024-character builder, so the native
        /// call needs no locking.
        /// </summary>
        [ThreadStatic] private static StringBuilder _userNameBuffer;

        /// <summary>
        /// Passes a null severity-level delegate, so SeverityLevel reports 0.
        /// </summary>
        protected LoggerBase(Action<LogType, string, string> log, Func<LogType> getSeverity = null, string defaultSource = null) :
            this(log, getSeverity, null, defaultSource)
        {
        }

        protected LoggerBase(Action<LogType, string, string> log, Func<LogType> getSeverity = null, Func<int> getSeverityLevel = null, string defaultSource = null)
        {
            _log = log;
            // Without a delegate, every type except Debug is enabled. IsDebug is then false, and
            // LogException with LogType.Debug returns before building anything.
            _getSeverity = getSeverity ?? (() => LogType.Trace | LogType.Info | LogType.Warning | LogType.Error);
            _getSeverityLevel = getSeverityLevel ?? (() => 0);
            _defaultSource = defaultSource;
        }

        [DllImport("secur32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern byte GetUserNameEx(
            [In] int format, 
            [Out] StringBuilder domainName, 
            ref uint domainNameLen);

        public void Log(LogType logType, string message, string source = null)
        {
            // A null sink makes every call do nothing. A null source falls back to the default
            // source, which may itself be null.
            _log?.Invoke(logType, message, source ?? _defaultSource);
        }

        public LogType Severities => _getSeverity();

        public int SeverityLevel => _getSeverityLevel();

        /// <summary>
        /// These helpers do not consult Severities, so any filtering is left to the sink delegate.
        /// </summary>
        public void LogDebug(string message, string source = null)
        {
            Log(LogType.Debug, message, source ?? _defaultSource);
        }

        public void LogTrace(string message, string source = null)
        {
            Log(LogType.Trace, message, source ?? _defaultSource);
        }

        public void LogInfo(string message, string source = null)
        {
            Log(LogType.Info, message, source ?? _defaultSource);
        }

        public void LogWarning(string message, string source = null)
        {
            Log(LogType.Warning, message, source ?? _defaultSource);
        }

        public void LogError(string message, string source = null)
        {
            Log(LogType.Error, message, source ?? _defaultSource);
        }

        public void LogException(string message, Exception ex = null, string source = null, LogType logType = LogType.Error)
        {
            // Tests the flag first so that the costly report, with its stack traces and request
            // dumps, is built only for an enabled type.
            if ((Severities & logType) == 0) return;
            Log(logType, BuildExceptionMessage(message, ex), source);
        }

        /// <summary>
        /// Each check invokes the severity delegate again and tests a single bit of the flags it
        /// returns.
        /// </summary>
        public bool IsError => (Severities & LogType.Error) != 0;
        public bool IsWarning => (Severities & LogType.Warning) != 0;
        public bool IsInfo => (Severities & LogType.Info) != 0;
        public bool IsTrace => (Severities & LogType.Trace) != 0;
        public bool IsDebug => (Severities & LogType.Debug) != 0;



        private static StringBuilder UserNameBuffer
        {
            [TargetedPatchingOptOut("Performance critical"), MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _userNameBuffer ?? (_userNameBuffer = new StringBuilder(1024)); }
        }

        internal static string CurrentUserName
        {
            get
            {
                StringBuilder userNameBuffer = UserNameBuffer;
                // Clears the previous call's text on this thread before the native call writes
                // into the buffer.
                userNameBuffer.Length = 0;
                // Passes the buffer capacity as the size limit. Neither the updated length nor the
                // returned byte is read afterwards; the result is whatever text the buffer holds.
                uint capacity = (uint) userNameBuffer.Capacity;
                GetUserNameEx(2, userNameBuffer, ref capacity);
                return userNameBuffer.ToString();
            }
        }

        private static StringBuilder EnsureNewLine(StringBuilder sb)
        {
            int i = sb.Length - 1;
            // An empty builder counts as ending in a newline, so nothing is added. Otherwise a
            // line break is appended unless the last character is '\n' or '\r'. For example,
            // "Failed" gains a newline while "Failed\r\n" is left as is.
            return (i >= 0 ? sb[i] : '\n') == '\n' || sb[i] == '\r' ? sb : sb.AppendLine();
        }

        #region Errors

        /// <summary>
        /// Sections always appear in this order: header, one block per exception in the
        /// InnerException chain, call site, user, HTTP/WCF request, footer.
        /// </summary>
        internal static string BuildExceptionMessage(string header, Exception exception, string footer = null, bool showLoggedFrom = true)
        {
            StringBuilder sb = new StringBuilder();

            #region header

            if (!string.IsNullOrEmpty(header))
                EnsureNewLine(sb.Append(header));

            #endregion

            #region exception branch

            // Walks the chain from the outermost exception inward. An exception that wraps one
            // inner exception yields two blocks, each preceded by a blank line.
            for (Exception ex = exception; ex != null; ex = ex.InnerException)
            {
                AppendException(sb.AppendLine(), ex);
            }
            // Keeps a blank line between the header and the later sections when no exception is
            // given.
            if (exception == null) sb.AppendLine();

            #endregion

            #region Logged from...

            if (showLoggedFrom)
            {
                try
                {
                    sb.AppendLine("Exception logged from: ");
                    // Skips one frame so that the trace starts at the caller of this method. The
                    // true argument asks for file and line information where symbols exist.
                    sb.AppendLine(new StackTrace(1, true).ToString());
                }
                catch
                {
                    // Building the trace can throw; the report is still produced, with this note
                    // in its place.
                    sb.AppendLine("Exception log location unavailable.");
                }
            }
            // User details are appended even when showLoggedFrom is false.
            AppendUserDetails(sb);

            #endregion

            AppendHttpRequestDetails(sb);
            #region footer

            if (!string.IsNullOrEmpty(footer)) sb.AppendLine(footer);

            #endregion

            return sb.ToString();
        }

        /// <summary>
        /// Writes a single exception without following InnerException, since the caller walks that
        /// chain. Aggregate children are written by AppendConcreteExceptionDetails.
        /// </summary>
        private static void AppendException(StringBuilder sb, Exception ex)
        {
            sb.AppendLine(ex.Message);
            sb.AppendLine($"   [{ex.GetType()} @ {ex.Source}]");
            // StackTrace is null for an exception that was never thrown, and AppendLine then
            // writes just an empty line.
            sb.AppendLine(ex.StackTrace);

            AppendConcreteExceptionDetails(sb, ex);

            sb.AppendLine();
        }

        private static void AppendConcreteExceptionDetails(StringBuilder sb, Exception e)
        {
            if (e is SqlException se)
            {
                // The line and procedure parts appear only when set. For example, Number 1234,
                // LineNumber 0 and Procedure "p" give "code=1234, procedure=p".
                sb.AppendLine($"\nSQL Exception details: code={se.Number}"
                              + (se.LineNumber > 0 ? $", line={se.LineNumber}" : null)
                              + (!string.IsNullOrEmpty(se.Procedure) ? $", procedure=" + se.Procedure : null));
            }
            else if (e is System.Runtime.InteropServices.COMException com)
            {
                // Uppercase hex without padding. A negative code prints as its 32-bit two's
                // complement, so -1 becomes 0xFFFFFFFF.
                sb.AppendLine("\nCOM Exception errcode: 0x" + com.ErrorCode.ToString("X"));
            }
            else if (e is AggregateException ae)
            {
                sb.AppendLine("\nAggregated Exceptions:");
                // Each child gets its own block, but the children's InnerException chains are not
                // followed.
                foreach (var inner in ae.InnerExceptions)
                    AppendException(sb, inner);
            }
        }

        #endregion
        #region Http information

        internal static void AppendUserDetails(StringBuilder sb)
        {
            // Exceptions here are swallowed so that missing user or domain information never makes
            // the logging call throw.
            try
            {
                sb.AppendLine()
                    .Append("User [").Append(CurrentUserName)
                    .Append("], AppDomain [").Append(AppDomain.CurrentDomain.FriendlyName).AppendLine("]");
            }
            catch { }
        }

        private static StringBuilder Append(StringBuilder sb, string name, string value)
        {
            // A null or empty value adds nothing. Otherwise it writes, for example, " languages:
            // [en,de];", so several fields run together on one line.
            return string.IsNullOrEmpty(value) ? sb : sb.Append(' ').Append(name).Append(": [").Append(value).Append("];");
        }

        private static string Max(string s, int max)
        {
            // Null and short strings pass through unchanged. With max 4096, a 5000-character
            // string becomes its first 4096 characters plus " ...".
            return s == null || s.Length <= max ? s : s.Substring(0, max) + " ...";
        }

        internal static void AppendHttpRequestDetails(StringBuilder sb)
        {
            try
            {
                // HttpContext.Current is null outside an ASP.NET request, and the HTTP block is
                // then skipped.
                HttpContext context = HttpContext.Current;
                HttpRequest request = context?.Request;
                if (request != null)
                {
                    sb.AppendLine().Append("HTTP [").Append(request.HttpMethod).Append("]: ").Append(request.Url).AppendLine();
                    Append(sb, "ip", request.UserHostAddress);
                    Append(sb, "x-sma-version", request.Headers["X-SMA-Version"]);
                    Append(sb, "languages", request.UserLanguages != null ? string.Join(",", request.UserLanguages) : null);
                    Append(sb, "content-length", request.Headers["content-length"]);
                    sb.AppendLine();

                    // Whatever object is stored under this key is printed through its ToString.
                    object t = context.Items["_reqtm"];
                    if (t != null)
                        Append(sb, "timings", t.ToString()).AppendLine();

                    var response = context.Response;
                    if (response != null)
                    {
                        Append(sb, "response", response.Status);
                        Append(sb, "x-smp-error", response.Headers["X-SMP-NSError"]);
                        Append(sb, "x-smp-nsversion", response.Headers["X-SMP-NSVersion"]);
                        sb.AppendLine();
                    }
                }
            }
            catch { }

            // A separate try block, so a failure in the HTTP block does not suppress the WCF
            // block.
            try
            {
                // OperationContext.Current is null outside a WCF operation, and the
                // null-conditional chain then leaves m null.
                OperationContext opcontext = OperationContext.Current;
                var m = opcontext?.RequestContext?.RequestMessage;
                if (m != null)
                {
                    sb.AppendLine().Append("WCF [TO]: ").Append(m.Headers.To).AppendLine();
                    var from = m.Headers.From;
                    Append(sb, "from", from != null && !from.IsNone ? from.ToString() : null);
                    Append(sb, "state", m.State.ToString());
                    Append(sb, "result", m.IsFault ? "fault" : "ok");
                    Append(sb, "version", m.Version != null ? m.Version.ToString() : null);
                    sb.AppendLine();

                    // The full message text can be large, so it is cut to MaxOperationMessageText
                    // characters.
                    sb.AppendLine(Max(m.ToString(), MaxOperationMessageText));
                }
            }
            catch { }
        }

        #endregion

        #endregion
    }
}

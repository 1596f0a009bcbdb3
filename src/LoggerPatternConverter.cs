/*
 * Used as a log4net pattern converter, it writes the logger name with everything up to and
 * including its first dot removed.
 */
using System;
using System.IO;
using log4net.Layout.Pattern;
using log4net.Core;

namespace TextControl.TPEdit
{
    public class LoggerPatternConverter : PatternLayoutConverter
    {
        protected override void Convert(TextWriter writer, LoggingEvent loggingEvent)
        {
            // A name without a dot gives IndexOf -1, so Substring(0) writes the whole name;
            // "A.B.C" becomes "B.C".
            var shortName = loggingEvent.LoggerName.Substring(loggingEvent.LoggerName.IndexOf(".") + 1);
            writer.Write(shortName);
        }
    }
}

namespace Vimeo
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    internal static class Utility
    {
        /// <summary>
        /// The messages of the exception and of every inner exception, one per line, without
        /// repeats (an aggregate's inner exceptions each give theirs).
        /// </summary>
        internal static string GetExceptionMessages(Exception ex)
        {
            var messages = new List<string>();
            void add(Exception e)
            {
                if (e == null)
                    return;
                if (e is AggregateException ae)
                    ae.InnerExceptions.ToList().ForEach(add);
                else
                {
                    if (!string.IsNullOrEmpty(e.Message) && !messages.Contains(e.Message))
                        messages.Add(e.Message);
                    add(e.InnerException);
                }
            }
            add(ex);
            return string.Join(Environment.NewLine, messages);
        }
    }
}

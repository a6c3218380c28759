using CydaVio.Applications.Payment.Web.Configuration;
using System;

namespace CydaVio.Applications.Payment.Web.Models
{
    public class ErrorViewModel
    {
        /// <summary>
        /// Gets or sets the originating site.
        /// </summary>
        /// <value>
        /// The originating site.
        /// </value>
        public string OriginatingSite { get; set; }

        /// <summary>
        /// Gets or sets the message.
        /// </summary>
        /// <value>
        /// The message.
        /// </value>
        public string Message { get; set; }

        /// <summary>
        /// Gets or sets the exception.
        /// </summary>
        /// <value>
        /// The exception.
        /// </value>
        public Exception Exception { get; set; }

        public bool? IsResubmit { get; set; }

        public ErrorViewModel() { }
        public ErrorViewModel(string originatingSite)
        {
            OriginatingSite = originatingSite;
        }

        /// <summary>
        /// Builds Message from at most four exception messages, the outer one and up to three inner
        /// ones, each prefixed " --&gt; ". For example, outer "a" with inner "b" gives " --&gt; a
        /// --&gt; b". ex must not be null.
        /// </summary>
        public ErrorViewModel(string originatingSite, Exception ex)
        {
            Exception = ex;
            string exMsgs = "";
            int counter = 0;
            Exception newEx = ex;
            do
            {
                counter++;
                exMsgs += " --> " + newEx.Message;
                newEx = newEx.InnerException;
            }
            while (newEx != null && counter <= 3);
            OriginatingSite = originatingSite;
            Message = exMsgs;
            
        }

    }
}

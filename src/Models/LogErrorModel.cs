namespace CydaVio.Applications.Payment.Web.Models
{
    /// <summary>
    /// Carries a single error message string.
    /// </summary>
    public class LogErrorModel
    {
        /// <summary>
        /// Gets or sets the message.
        /// </summary>
        /// <value>
        /// The message.
        /// </value>
        public string Message { get; set; }
        
    }
}

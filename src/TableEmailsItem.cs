/*
 * Row model for the eiEmails table. Dapper fills it by matching column names to property names, so
 * renaming a property breaks that mapping.
 */
using System;

namespace Emails4Melbefen
{
    public class TableEmailsItem
    {
        public int emId { get; set; }
        public DateTime? emCreateDate { get; set; }
        public string emCreateUser { get; set; }
        public DateTime? emSendDate { get; set; }
        public string emEmailFrom { get; set; }
        public string emEmailFromName { get; set; }
        public string emEmailTo { get; set; }
        public string emEmailSubject { get; set; }
        public string emEmailText { get; set; }
        /// <summary>
        /// Semicolon-separated file paths that MainSendmail attaches to the message.
        /// </summary>
        public string emEmailFiles { get; set; }
        public bool? emIsError { get; set; }
        public string emErrorDesc { get; set; }
    }
}

/*
 * Holds one voicemail message as it moves from the database query through the send queue to the
 * notification history, and formats a summary of it for log lines.
 */
using System;

namespace MessageNotificationRelayService.Models
{
    public class MessageInfo
    {
        public string MailstoreName;
        public string MessageId;
        public string MailboxId;
        public string Subject;
        public string Ani;
        public DateTime ArrivalTime;
        public long MessageLength;
        public string RecipientAlias;
        public string RecipientExtension;
        /// <summary>
        /// The full GET URL that is sent. Neither constructor sets it; it is filled in after the
        /// notification device lookup, or given directly for test messages.
        /// </summary>
        public string XmlToSend;

        public override string ToString()
        {
            return $"Message for {RecipientAlias}:{RecipientExtension}, message id={MessageId}, left at {ArrivalTime:g}, {Subject}";
        }

        public MessageInfo() {}

        /// <summary>
        /// Every field except XmlToSend is copied from its parameter. Note that pAlias and
        /// pExtension come before pMailstoreName, not in field order.
        /// </summary>
        public MessageInfo(string pMessageId, string pMailboxId, string pSubject, string pAni,  DateTime pArrivalTime, long pMessageLength, string pAlias, string pExtension, string pMailstoreName)
        {
            MailstoreName = pMailstoreName;
            MessageId = pMessageId;
            MailboxId = pMailboxId;
            Subject = pSubject;
            Ani = pAni;
            ArrivalTime = pArrivalTime;
            MessageLength = pMessageLength;
            RecipientAlias = pAlias;
            RecipientExtension = pExtension;
        }
    }
}

/*
 * Maps a row of the UserConversation table, holding one sent text with its sender, tab,
 * destination and time, and serializes it through data-contract attributes. The row key id is
 * produced by the database, so both constructors leave it at 0, and Assign copies it along with
 * the other fields.
 */
using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace DraneTor
{
    [System.Runtime.Serialization.DataContractAttribute]
    [Table(Name = "UserConversation")]
    public class UserConversationInfo
    {
        public UserConversationInfo(int UserID, int TabID, int DestinationID, DateTime sent, string text)
        {
            this.id = 0;
            this.TabID = TabID;
            this.UserID = UserID;
            this.DestinationID = DestinationID;
            this.sent = sent;
            this.text = text;
        }
        public UserConversationInfo()
        {
            this.id     = 0;
            this.TabID  = -1;
            this.UserID = -1;
            this.DestinationID = -1;
            // sent takes the local clock at construction time, not at insert.
            this.sent = DateTime.Now;
            this.text = string.Empty;
        }

        public void Assign(UserConversationInfo uci)
        {
            this.id = uci.id;
            this.TabID = uci.TabID;
            this.UserID = uci.UserID;
            this.DestinationID = uci.DestinationID;
            this.sent = uci.sent;
            this.text = uci.text;
        }

        /// <summary>
        /// With IsDbGenerated, LINQ to SQL lets the database assign id on insert and writes it
        /// back, so the 0 set in the constructors is replaced.
        /// </summary>
        [Column(IsPrimaryKey = true, IsDbGenerated = true)]
        [System.Runtime.Serialization.DataMemberAttribute]
        public int id;
        [Column]
        [System.Runtime.Serialization.DataMemberAttribute]
        public int UserID;
        [Column]
        [System.Runtime.Serialization.DataMemberAttribute]
        public int TabID;
        [Column]
        [System.Runtime.Serialization.DataMemberAttribute]
        public int DestinationID;
        [Column]
        [System.Runtime.Serialization.DataMemberAttribute]
        public DateTime sent;
        [Column]
        [System.Runtime.Serialization.DataMemberAttribute]
        public string text;
    };
}

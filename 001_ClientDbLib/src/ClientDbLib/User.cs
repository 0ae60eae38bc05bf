/*
 * Maps one row of the Users table for LINQ to SQL and, through the data-contract attributes, also
 * serves as a serializable transfer object. Each public field is both a column and a data member,
 * so the same instance can be read from the database and sent across a serialization boundary
 * unchanged. Two constructors build instances, Assign overwrites one instance from another, and
 * IsEqual compares their content.
 */
using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Runtime.Serialization;

namespace DraneTor
{
    /// <summary>An class that contains the user information necessary to store in the database.</summary>
    [Table(Name = "Users")]
    [DataContract]
    public class UserInfo
    {
        /// <summary>Creates the user's information.</summary>
        public UserInfo( int UserID, bool IsAdmin, string FamilyName, string FirstName, string IP, string Location,
                         int ShiftToServerHour, bool Deleted, string UserPwd, string NickName, int VideoPort)
        {
            this.UserID = UserID;
            this.IsAdmin = IsAdmin;
            this.FamilyName = FamilyName;
            this.FirstName = FirstName;
            this.IP = IP;
            this.Location = Location;
            this.ShiftToServerHour = ShiftToServerHour;
            this.Deleted = Deleted;
            this.UserPwd = UserPwd;
            this.NickName = NickName;
            // VideoPort is the only parameter whose name differs from the field it fills.
            this.VideoCommunicationPort = VideoPort;
        }
        public UserInfo()
        {
            // Strings start as String.Empty rather than null, and UserID and the port start at -1.
            this.UserID = -1;
            this.IsAdmin = false;
            this.FamilyName = String.Empty;
            this.FirstName = String.Empty;
            this.IP = String.Empty;
            this.Location = String.Empty;
            this.ShiftToServerHour = 0;
            this.Deleted = false;
            this.UserPwd = String.Empty;
            this.NickName = String.Empty;
            this.VideoCommunicationPort = -1;
        }

        /// <summary>
        /// Copies every field, UserID included, onto this existing instance, so any references
        /// already held to it see the new values; a null argument throws NullReferenceException.
        /// </summary>
        public void Assign(UserInfo ui)
        {
            this.UserID = ui.UserID;
            this.IsAdmin = ui.IsAdmin;
            this.FamilyName = ui.FamilyName;
            this.FirstName = ui.FirstName;
            this.IP = ui.IP;
            this.Location = ui.Location;
            this.ShiftToServerHour = ui.ShiftToServerHour;
            this.Deleted = ui.Deleted;
            this.UserPwd = ui.UserPwd;
            this.NickName = ui.NickName;
            this.VideoCommunicationPort = ui.VideoCommunicationPort;
        }

        /// <summary>
        /// Compares every field except UserID, so a stored record and an edited copy with a
        /// different or unset id (-1) still count as equal when their contents match; string ==
        /// compares by value, and a null argument throws.
        /// </summary>
        public bool IsEqual( UserInfo ui )
        {
            if (this.IsAdmin == ui.IsAdmin &&
                this.FamilyName == ui.FamilyName &&
                this.FirstName == ui.FirstName &&
                this.IP == ui.IP &&
                this.Location == ui.Location &&
                this.ShiftToServerHour == ui.ShiftToServerHour &&
                this.Deleted == ui.Deleted &&
                this.UserPwd == ui.UserPwd &&
                this.NickName == ui.NickName &&
                this.VideoCommunicationPort == ui.VideoCommunicationPort)
                return true;

            return false;
        }

        /// <summary>
        /// UserID is the table's primary key.
        /// </summary>
        [DataMember]
        [Column(IsPrimaryKey = true)]
        public int UserID;

        [Column]
        [DataMember]
        public bool IsAdmin;
        [Column]
        [DataMember]
        public string FamilyName;
        [Column]
        [DataMember]
        public string FirstName;
        [DataMember]
        [Column]
        public string IP;
        [DataMember]
        [Column]
        public string Location;
        [Column]
        [DataMember]
        public int ShiftToServerHour;
        [Column]
        [DataMember]
        public bool Deleted;
        [Column]
        [DataMember]
        public string UserPwd;
        [Column]
        [DataMember]
        public string NickName;
        [DataMember]
        [Column]
        public int VideoCommunicationPort;
    }
}

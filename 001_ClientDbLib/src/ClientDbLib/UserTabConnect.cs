/*
 * Maps a row of UserTabConnect, recording when a user's connection to a tab started and
 * terminated, and serializes it through data-contract attributes. id is database generated, so
 * both constructors set it to 0 and LINQ to SQL fills it in on insert.
 */
using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Runtime.Serialization;

namespace DraneTor
{
    [DataContract]
    [Table(Name = "UserTabConnect")]
    public class UserTabConnectInfo
    {
        public UserTabConnectInfo(int UserID, int TabID, DateTime started, DateTime terminated)
        {
            this.id = 0;
            this.TabID = TabID;
            this.UserID = UserID;
            this.started = started;
            this.terminated = terminated;
        }
        public UserTabConnectInfo( )
        {
            this.id = 0;
            this.TabID = -1;
            this.UserID = -1;
            // started takes the local clock at construction; terminated gets a fixed constant date
            // rather than the current time.
            this.started = DateTime.Now;
            this.terminated = new DateTime( 1800, 1, 1 );
        }

        public void Assign(UserTabConnectInfo utci)
        {
            this.id = utci.id;
            this.TabID = utci.TabID;
            this.UserID = utci.UserID;
            this.started = utci.started;
            this.terminated = utci.terminated;
        }

        [Column(IsPrimaryKey = true, IsDbGenerated = true)]
        [DataMember]
        public int id;
        [DataMember]
        [Column]
        public int UserID;
        [Column]
        [DataMember]
        public int TabID;
        [Column]
        [DataMember]
        public DateTime started;
        [DataMember]
        [Column]
        public DateTime terminated;
    };

}

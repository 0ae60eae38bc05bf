/*
 * Holds two LINQ to SQL mapped, data-contract serializable classes: TabInfo for a row of Tabs, and
 * UserTabInfo for a row of UserTab linking a user to a tab. Each has a full constructor, a
 * parameterless one that defaults its ids to -1, and Assign for in-place copying.
 */
using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Runtime.Serialization;

namespace DraneTor
{
    [DataContract]
    [Table(Name = "Tabs")]
    public class TabInfo
    {
        public TabInfo(int TabID, string TabName, bool Deleted)
        {
            this.TabID        = TabID;
            this.TabName      = TabName;
            this.Deleted      = Deleted; 
        }

        public TabInfo()
        {
            this.TabID = -1;
            this.TabName = String.Empty;
            this.Deleted = false;
        }

        public void Assign(TabInfo ti)
        {
            this.TabID   = ti.TabID;
            this.TabName = ti.TabName;
            this.Deleted = ti.Deleted;
        }

        /// <summary>
        /// Equality is by TabName alone; TabID and Deleted are ignored, so a deleted tab and a live
        /// one with the same name compare equal.
        /// </summary>
        public bool IsEqual(TabInfo ti)
        {
            if (this.TabName == ti.TabName)
                return true;

            return false;
        }

        [Column(IsPrimaryKey = true)]
        [DataMember]
        public int    TabID;
        [Column]
        [DataMember]
        public string TabName;
        [Column]
        [DataMember]
        public bool Deleted;
    }

    [DataContract]
    [Table(Name = "UserTab")]
    public class UserTabInfo
    {
        public UserTabInfo(int UserID, int TabID)
        {
            this.TabID = TabID;
            this.UserID = UserID;
        }
        public UserTabInfo( )
        {
            this.TabID = -1;
            this.UserID = -1;
        }

        public void Assign(UserTabInfo uti)
        {
            this.TabID = uti.TabID;
            this.UserID = uti.UserID;
        }

        /// <summary>
        /// UserID and TabID together form a composite key, so each user and tab pair occupies at
        /// most one row.
        /// </summary>
        [Column(IsPrimaryKey = true)]
        [DataMember]
        public int UserID;
        [Column(IsPrimaryKey = true)]
        [DataMember]
        public int TabID;
    };
}

using System.Collections.Generic;
using System.Linq;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System;


namespace DraneTor
{
    /// <summary>Describes a change to a user.</summary>
    public class UserChangedEventArgs : EventArgs
    {
        public UserChangedEventArgs(ChangeType ChangeType, UserInfo userInfo)
        {
            this.userInfo   = userInfo;
            this.changeType = ChangeType;
        }
        public UserInfo userInfo;
        public ChangeType changeType;
    }

    /// <summary>Describes a change to a tab.</summary>
    public class TabChangedEventArgs : EventArgs
    {
        public TabChangedEventArgs(ChangeType ChangeType, TabInfo tabInfo)
        {
            this.tabInfo = tabInfo;
            this.changeType = ChangeType;
        }
        public TabInfo tabInfo;
        public ChangeType changeType;
    }

    /// <summary>Describes a change to a user to tab assignment.</summary>
    public class UserTabChangedEventArgs : EventArgs
    {
        public UserTabChangedEventArgs(ChangeType ChangeType, UserTabInfo userTabInfo)
        {
            this.userTabInfo    = userTabInfo;
            this.changeType     = ChangeType;
        }
        public UserTabInfo userTabInfo;
        public ChangeType changeType;
    }

    /// <summary>Kind of change made to a collection (table).</summary>
    public enum ChangeType
    {
        /// <summary>An Item (row) was added to the collection (table)</summary>
        Added,
        /// <summary>An Item (row) was removed from the collection (table)</summary>
        Removed,
        /// <summary>An Item (row) was changed in the collection (table)</summary>
        Modified
    };


    /// <summary>
    /// Every member returns a string that carries the error, and hands results back through out
    /// parameters.
    /// </summary>
    internal interface IClientDb
    {
        /// <summary>
        /// The table creation methods report their outcome in the returned string, like the other
        /// members.
        /// </summary>
        string CreateTableUsers();
        string CreateTableTabs();
        string CreateTableUserTab();
        string CreateTableUserTabConnect();
        string CreateTableUserConversation();

        /// <summary>Add a user to the database.</summary>
        /// <param name="user">User info to add</param>
        /// <param name="UserInfo">Stores the information back</param>
        /// <returns>Error stored in the string</returns>
        string AddUser(UserInfo user, out UserInfo UserInfo);
        /// <summary>
        /// The out parameter hands back the stored user information, as it does for AddUser.
        /// </summary>
        string ChangeUser(UserInfo user, out UserInfo UserInfo);
        string RemoveUser(string FamilyName, string FirstName);
        string RemoveUser(int UserID);
        string GetAllUsers(out List<UserInfo> Users);
        /// <summary>
        /// Differs from GetAllUsers by leaving out users whose Deleted flag is set.
        /// </summary>
        string GetUsersNotDeleted( out List<UserInfo> Users );
        string GetUser(int UserID, out UserInfo User);
        string GetUsersForTab(int TabID, out List<UserInfo> Users);

        // Tab
        /// <summary>Add a tab to the client database.</summary>
        /// <param name="tab">Tab info.</param>
        /// <param name="TabInfo">Stores the information back</param>
        /// <returns>Error is stored in string.</returns>
        string AddTab(TabInfo tab, out TabInfo TabInfo);
        string ChangeTab(TabInfo tab, out TabInfo TabInfo);
        string RemoveTab(int TabID);
        string RemoveTab(string TabName);
        string GetAllTabs(out List<TabInfo> Tabs);
        /// <summary>
        /// Differs from GetAllTabs by leaving out tabs whose Deleted flag is set.
        /// </summary>
        string GetTabsNotDeleted( out List<TabInfo> Tabs );
        string GetTab(int TabID, out TabInfo Tab);
        string GetTabsForUser(int UserID, out List<TabInfo> Tabs);

        // User to Tabs
        string AddUserToTabs(int UserID, List<int> TabIDs);
        string RemoveUserFromTabs(int UserID, List<int> TabIDs);

        /// <summary>
        /// The overloads that take now let the caller fix the timestamp that is recorded.
        /// </summary>
        string UserConnectStart(int UserID, int TabID);
        string UserConnectStart(int UserID, int TabID, DateTime now);
        string UserConnectEnd(int UserID, int TabID);
        string UserConnectEnd(int UserID, int TabID, DateTime now);
        /// <summary>
        /// Ends a connection by the generated id of its UserTabConnect row rather than by the user
        /// and tab pair.
        /// </summary>
        string UserConnectEnd(int userTabConnectID);
        string UserConnectEnd(int userTabConnectID, DateTime now);
        string GetUsersTabConnected(int TabID, out List<UserInfo> users);
        string IsUserTabConnected(int UserID, int TabID, out bool result);
        string GetUserTabConnected(int UserID, out UserTabConnectInfo result);

        string UserConversation(int UserID, int TabID, int DestinationID, string Text);
        string UserConversation(int UserID, int TabID, int DestinationID, string Text, DateTime now);

        /// <summary>
        /// These are declared as plain EventHandler, so handlers receive EventArgs. They must cast
        /// to UserChangedEventArgs, TabChangedEventArgs or UserTabChangedEventArgs to read the
        /// change.
        /// </summary>
        event EventHandler UserChanged;
        event EventHandler TabChanged;
        event EventHandler UserTabChanged;
    }
}

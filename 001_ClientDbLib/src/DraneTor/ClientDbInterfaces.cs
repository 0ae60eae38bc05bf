using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.Linq;
using System.Configuration;


namespace DraneTor
{
    /// <summary>
    /// Every public method reports through its string result: empty means success; otherwise it
    /// holds a fixed message or the caught exception's text. Out values are set on every path.
    /// Events are declared as plain EventHandler, so handlers get the specific ...ChangedEventArgs
    /// only as EventArgs and must cast.
    /// </summary>
    public class ClientDbInterfaces : DraneTor.IClientDb
    {       
        // The connection string of SQLe
        private static String connString;
        // the linq data object
        private System.Data.Linq.DataContext db;

        //Constructor. Creates the connection to the db.
        public ClientDbInterfaces()
        {
            // This overwrites the static field, which is shared by every instance of the class.
            connString = ConfigurationManager.AppSettings["connectionStringSQL"];
            db = new DataContext(connString);
        }

        /// <summary>
        /// Uses only its own parameter; the static connString field is left as it was.
        /// </summary>
        public ClientDbInterfaces(String connString)
        {
            db = new DataContext(connString);
        }

        // An event handler for when a user is Added/Removed/Modified
        public event EventHandler UserChanged;
        // A method that will invoke the user event handlers
        protected virtual void OnUserChanged(UserChangedEventArgs e)
        {
            // If Not Nothing
            if (UserChanged != null)
                // Invoke the User Event Handlers
                UserChanged(this, e);
        }
        // An event handler for when the tab of a session is Added/Removed/Modified
        public event EventHandler TabChanged;
        // A method that will invoke the tab event handlers
        protected virtual void OnTabChanged(TabChangedEventArgs e)
        {
            // If Not Nothing
            if (TabChanged != null)
                // Invoke the Tab Event Handlers
                TabChanged(this, e);
        }
        // An event handler for when a user tab association is Added/Removed/Modified
        public event EventHandler UserTabChanged;
        // A method that will invoke the user tab event handlers
        protected virtual void OnUserTabChanged(UserTabChangedEventArgs e)
        {
            // If Not Nothing
            if (UserTabChanged != null)
                // Invoke the User Tab Event Handlers
                UserTabChanged(this, e);
        }

        #region database handling

        //all this function create the tables in the database. You dont have to use them. They can be done manually if need be.


        public string CreateTableUsers()
        {
            // Drop and create go in one batch, so any existing Users rows are lost. Success
            // returns an empty string.
            try
            {
                // Drop Table if it exists
                string sqldel = "IF EXISTS(SELECT name FROM sys.sysobjects WHERE  name = 'Users' AND type = 'U')DROP TABLE Users;";
                // Create the table

                string sqlcmd = "CREATE TABLE Users (UserID int, IsAdmin bit, FamilyName varchar(50), FirstName varchar(50), IP varchar(15), Location varchar(50), ShiftToServerHour INT, Deleted BIT,UserPwd varchar(50), NickName varchar(50), VideoCommunicationPort int)";
                // Execute the command
                db.ExecuteCommand(sqldel +sqlcmd);
                // Return An Empty String To Show No Errors
                return String.Empty;
            }
            catch (Exception ex)
            {
                // Return The Exception Error Message
                return ex.Message;
            }
        }

        /// <summary>
        /// Drops and recreates Tabs; existing rows are lost.
        /// </summary>
        public string CreateTableTabs()
        {
            try
            {
                // Drop Table if it exists
                string sqldel = "IF EXISTS(SELECT name FROM sys.sysobjects WHERE  name = 'Tabs' AND type = 'U')DROP TABLE Tabs;";

                // Create the table
                string sqlcmd = "CREATE TABLE Tabs (TabID int, TabName varchar(50), Deleted BIT)";
                // Execute the command
                db.ExecuteCommand(sqldel+sqlcmd);
                // Return An Empty String To Show No Errors
                return String.Empty;
            }
            catch (Exception ex)
            {
                // Return The Exception Error Message
                return ex.Message;
            }
        }

        /// <summary>
        /// UserTab has no key or uniqueness rule. Duplicate pairs are kept out only by the check in
        /// AddUserToTabs.
        /// </summary>
        public string CreateTableUserTab()
        {
            try
            {
                // Drop Table if it exists
                string sqldel = "IF EXISTS(SELECT name FROM sys.sysobjects WHERE  name = 'UserTab' AND type = 'U')DROP TABLE UserTab;";

                // Create the table
                string sqlcmd = "CREATE TABLE UserTab (UserID int, TabID int)";
                // Execute the command
                db.ExecuteCommand(sqldel +sqlcmd);
                // Return An Empty String To Show No Errors
                return String.Empty;
            }
            catch (Exception ex)
            {
                // Return The Exception Error Message
                return ex.Message;
            }
        }

        /// <summary>
        /// Open rows are marked by terminated &lt; started; see UserConnectStart.
        /// </summary>
        public string CreateTableUserTabConnect()
        {
            try
            {
                // Drop Table if it exists
                string sqldel = "IF EXISTS(SELECT name FROM sys.sysobjects WHERE  name = 'UserTabConnect' AND type = 'U')DROP TABLE UserTabConnect;";

                // Create the table
                string sqlcmd = "CREATE TABLE UserTabConnect (id INT IDENTITY(1,1) PRIMARY KEY, UserID int, TabID int, started DATETIME, terminated DATETIME)";
                // Execute the command
                db.ExecuteCommand(sqldel +sqlcmd);
                // Return An Empty String To Show No Errors
                return String.Empty;
            }
            catch (Exception ex)
            {
                // Return The Exception Error Message
                return ex.Message;
            }
        }

        /// <summary>
        /// Recreating this table drops all stored conversations.
        /// </summary>
        public string CreateTableUserConversation()
        {
            try
            {
                // Drop Table if it exists
                string sqldel = "IF EXISTS(SELECT name FROM sys.sysobjects WHERE  name = 'UserConversation' AND type = 'U')DROP TABLE UserConversation;";

                // Create the table
                string sqlcmd = "CREATE TABLE UserConversation (id INT IDENTITY(1,1) PRIMARY KEY, UserID int, TabID int, DestinationID int, sent DATETIME, text varchar(MAX))";
                // Execute the command
                db.ExecuteCommand(sqldel +sqlcmd);
                // Return An Empty String To Show No Errors
                return String.Empty;
            }
            catch (Exception ex)
            {
                // Return The Exception Error Message
                return ex.Message;
            }
        }


        #endregion

        #region User handling

        // A method used to add a new user to the database
        public string AddUser(DraneTor.UserInfo user, out DraneTor.UserInfo UserInfo)
        {
            try
            {
                // Get the whole table as an object
                Table<UserInfo> t = db.GetTable<UserInfo>();

                IQueryable<UserInfo> result = from Users in t select Users;

                // New IDs are the current maximum plus one. With existing IDs 3 and 7 the new user
                // gets 8; on an empty table it gets 1. Two instances adding at once can compute
                // the same ID.
                int userID = 0;
                // Count and the foreach each send their own query to the database.
                if (result.Count() > 0)
                {
                    foreach (UserInfo usr in result)
                    {
                        // The comparison rule lives in IsEqual. On any match the method returns
                        // before anything is inserted, and the out value is null.
                        if (usr.IsEqual(user))
                        {
                            UserInfo = null;
                            return "Duplicated User!";
                        }

                        if (usr.UserID > userID)
                            userID = usr.UserID;
                    }
                }

                // Table<T> requires a reference type, so this is the caller's object itself. The
                // caller's UserID is overwritten, and that object becomes tracked by this context.
                DraneTor.UserInfo newUser = user;
                newUser.UserID = userID + 1;

                // Insert the new user
                t.InsertOnSubmit(newUser);

                // Submit the changes
                db.SubmitChanges();

                // Set only after SubmitChanges succeeds, so the Added event is raised only for
                // stored users.
                UserInfo = newUser;

                // Raise an event for user change
                OnUserChanged(new UserChangedEventArgs(ChangeType.Added, newUser));
                // Return an empty string to show no errors
                return String.Empty;
            }
            catch (Exception ex)
            {
                // Any failure, including an insert rejected by the database, leaves the out value
                // null.
                UserInfo = null;
                // Return The Exception Error Message
                return ex.Message;
            }
        }

        // A method used to change a user info on the database
        public string ChangeUser(DraneTor.UserInfo user, out DraneTor.UserInfo UserInfo)
        { 
            try
            {                    
                // Get the whole table as an object
                Table<UserInfo> t = db.GetTable<UserInfo>();
                //Get the users with this ID
                IQueryable<UserInfo> result = from Users in t where Users.UserID == user.UserID select Users;

                // Null is kept when no row has this ID.
                UserInfo = null;
                // If no users found with this ID
                if (result.Count() < 1)
                    return "User not found";

                // Get the first user in the results
                DraneTor.UserInfo temp = result.First<DraneTor.UserInfo>();

                // If user is the instance this context already tracks, the query returns that same
                // object. The change-set test then picks up edits already made to it.
                UserInfo = user;

                // If there is a change
                if (temp != user || db.GetChangeSet().Updates.Contains(user))
                {
                    // Assign to the stored user the new user properties
                    result.First<DraneTor.UserInfo>().Assign(user);
                    // Commit Changes To The Database
                    db.SubmitChanges();

                    // Raise an event for user change
                    OnUserChanged(new UserChangedEventArgs(ChangeType.Modified, UserInfo));
                }
                // Return an empty string to show no errors
                return String.Empty;
            }
            catch (Exception ex)
            {
                UserInfo = null;
                // Return The Exception Error Message
                return ex.Message;
            }
        }

        // A method used to retrieve a user info from the database
        public string GetUser(int UserID, out DraneTor.UserInfo User)
        {
            try
            {
                // Get the whole table as an object
                Table<UserInfo> t = db.GetTable<UserInfo>();
                //Get the users with this ID
                IQueryable<UserInfo> result = from Users in t where Users.UserID == UserID select Users;
                // If no users found with this ID
                if (result.Count() < 1)
                {
                    User = null;
                    return "User not found";
                }

                // Get the first user in the results
                User = result.First<DraneTor.UserInfo>();

                // Return an empty string to show no errors
                return String.Empty;
            }
            catch (Exception ex)
            {
                User = null;
                // Return The Exception Error Message
                return ex.Message;
            }
        }

        // A method used to remove a user from the database
        public string RemoveUser(String FamilyName, String FirstName)
        {
            try
            {
                // Get the table
                Table<UserInfo> t = db.GetTable<UserInfo>();
                // Get All Users with this name from the Database
                IQueryable<UserInfo> result = from Users in t where (Users.FamilyName == FamilyName) && (Users.FirstName == FirstName) select Users;
                // Matching is exact equality on both name fields. Two users with the same names
                // are both removed.
                if (result.Count() < 1)
                    return "Nothing found";
                // Loop through the query results
                foreach (DraneTor.UserInfo user in result)
                {
                    // Each matching ID is deleted and submitted on its own. The inner call's
                    // result string is not passed back, so this returns empty once the loop ends.
                    RemoveUser(user.UserID);
                }
                // Return An Empty String To Show No Errors
                return string.Empty;
            }
            catch (Exception ex)
            {
                // Return The Exception Error Message
                return ex.Message;
            }
        }

        // A method used to remove a user from the database
        public string RemoveUser(int UserID)
        {
            try
            {
                // Get the whole table as an object
                Table<UserInfo> t = db.GetTable<UserInfo>();
                //Get the users with this ID
                IQueryable<UserInfo> result = from Users in t where Users.UserID == UserID select Users;

                // IDs are not enforced unique by the table, so every row with this ID is deleted.
                if (result.Count() < 1)
                    return "User not Found";

                // Loop through the query results
                foreach (DraneTor.UserInfo user in result)
                {
                    // Delete the users
                    t.DeleteOnSubmit(user);
                    // Raise an event for user change
                    OnUserChanged(new UserChangedEventArgs(ChangeType.Removed, user));
                }
                // Commit Changes To The Database
                db.SubmitChanges();
                // Return An Empty String To Show No Errors
                return string.Empty;
            }
            catch (Exception ex)
            {
                // Return The Exception Error Message
                return ex.Message;
            }
        }

        // A method used to retrieve all users from the database
        public string GetAllUsers(out List<DraneTor.UserInfo> users)
        {
            try
            {
                // Get the whole table as an object
                Table<UserInfo> t = db.GetTable<UserInfo>();
                //Select all records in table and return
                IQueryable<UserInfo> result = from usr in t select usr;

                // If the query didn't find anything return this
                if (result.Count() < 1)
                {
                    // An empty table yields a null list, not an empty one, along with "Nothing
                    // found".
                    users = null;
                    return "Nothing found";
                }

                // Create a new list of users
                users = new List<DraneTor.UserInfo>();

                //adding each result to the array
                foreach (DraneTor.UserInfo usr in result)
                {
                    // Copies are built rather than returning the tracked rows. Edits to list items
                    // are not picked up by a later SubmitChanges.
                    DraneTor.UserInfo info = new DraneTor.UserInfo(usr.UserID, usr.IsAdmin, usr.FamilyName, usr.FirstName, usr.IP, usr.Location,
                                                                                                        usr.ShiftToServerHour, usr.Deleted, usr.UserPwd, usr.NickName, usr.VideoCommunicationPort);
                    users.Add(info);
                }

                return string.Empty;
            }
            catch (Exception ex)
            {
                users = null;
                // Return The Exception Error Message
                return ex.Message;
            }
        }

        // A method used to retrieve all users not marked as deleted from the database
        public string GetUsersNotDeleted(out List<DraneTor.UserInfo> users)
        {
            try
            {
                // Get the whole table as an object
                Table<UserInfo> t = db.GetTable<UserInfo>();
                //Select all records in table and return
                IQueryable<UserInfo> result = from usrs in t where usrs.Deleted == false select usrs;

                // If the query didn't find anything return this
                if (result.Count() < 1)
                {
                    // Same empty rule as GetAllUsers: a null list with "Nothing found".
                    users = null;
                    return "Nothing found";
                }

                // Create a new list of users
                users = new List<DraneTor.UserInfo>();

                //adding each result to the array
                foreach (DraneTor.UserInfo usr in result)
                {
                    DraneTor.UserInfo info = new DraneTor.UserInfo(usr.UserID, usr.IsAdmin, usr.FamilyName, usr.FirstName, usr.IP, usr.Location,
                                                                                                        usr.ShiftToServerHour, usr.Deleted, usr.UserPwd, usr.NickName, usr.VideoCommunicationPort);
                    users.Add(info);
                }

                return string.Empty;
            }
            catch (Exception ex)
            {
                users = null;
                // Return The Exception Error Message
                return ex.Message;
            }
        }

        // A method used to retrieve all users associated with a given tab
        public string GetUsersForTab(int TabID, out List<DraneTor.UserInfo> Users)
        {
            try
            {
                //get the whole user tab table
                Table<UserTabInfo> t = db.GetTable<UserTabInfo>();
                //Find where the tab id is the same as the search criteria
                IQueryable<UserTabInfo> result = from usrTb in t where usrTb.TabID == TabID select usrTb;


                // No empty check here. A tab with no users returns an empty list and an empty
                // string.
                Users = new List<DraneTor.UserInfo>();
                // Loop through the query results
                foreach (UserTabInfo userTab in result)
                {
                    //Create the new users for tab class
                    DraneTor.UserInfo temp = new DraneTor.UserInfo();
                    //Call the get user function
                    GetUser(userTab.UserID, out temp);
                    //Add it to the users class
                    Users.Add(temp);
                }
                return string.Empty;
            }
            catch (Exception ex)
            {
                Users = null;
                // Return The Exception Error Message
                return ex.Message;
            }
        }

        #endregion

        #region tab handling

        // A method used to add a new tab
        public string AddTab(DraneTor.TabInfo tab, out DraneTor.TabInfo TabInfo)
        {
            try
            {
                // Get the whole table as an object
                Table<TabInfo> t = db.GetTable<TabInfo>();

                // Same max-plus-one ID rule as AddUser. Existing TabIDs 2 and 5 give 6.
                IQueryable<TabInfo> result = from Tabs in t select Tabs;

                int tabID = 0;
                if (result.Count() > 0)
                {
                    foreach (TabInfo theTab in result)
                    {
                        // Duplicate check is whatever TabInfo.IsEqual tests. The out value is null
                        // on a duplicate.
                        if (theTab.IsEqual(tab))
                        {
                            TabInfo = null;
                            return "Duplicated Tab!";
                        }

                        if (theTab.TabID > tabID)
                            tabID = theTab.TabID;
                    }
                }

                // The caller's own object gets the new TabID and becomes tracked by this context.
                DraneTor.TabInfo newTab = tab;
                newTab.TabID = tabID + 1;

                // Insert the new tab
                t.InsertOnSubmit(newTab);

                // Submit the changes
                db.SubmitChanges();

                TabInfo = newTab;

                // Raise an event for tab change
                OnTabChanged(new TabChangedEventArgs(ChangeType.Added, newTab));
                // Return an empty string to show no errors
                return String.Empty;
            }
            catch (Exception ex)
            {
                // On failure the caller gets a fresh TabInfo rather than null, unlike AddUser.
                TabInfo = new DraneTor.TabInfo();
                // Return The Exception Error Message
                return ex.Message;
            }
        }

        // A method used to change a tab info on the database
        public string ChangeTab(DraneTor.TabInfo tab, out DraneTor.TabInfo TabInfo)
        {
            try
            {
                // Get the whole table as an object
                Table<TabInfo> t = db.GetTable<TabInfo>();
                //Get the tabs with this ID
                IQueryable<TabInfo> result = from tabs in t where tabs.TabID == tab.TabID select tabs;

                // If no tabs found with this ID
                if (result.Count() < 1)
                {
                    TabInfo = null;
                    return "Tab not found";
                }

                // Get the first tab in the results
                DraneTor.TabInfo temp = result.First<DraneTor.TabInfo>();

                // Same change test as ChangeUser. Assign copies onto the tracked row, which may be
                // the same object as tab.
                TabInfo = tab;

                // If there is a change
                if (temp != tab || db.GetChangeSet().Updates.Contains(tab))
                {
                    // Assign to the stored tab the new tab properties
                    result.First<DraneTor.TabInfo>().Assign(tab);
                    // Commit Changes To The Database
                    db.SubmitChanges();

                    // Raise an event for tab change
                    OnTabChanged(new TabChangedEventArgs(ChangeType.Modified, TabInfo));
                }
                // Return an empty string to show no errors
                return String.Empty;
            }
            catch (Exception ex)
            {
                TabInfo = null;
                // Return The Exception Error Message
                return ex.Message;
            }
        }

        // A method used to remove a general session tab from the database
        public string RemoveTab(int TabID)
        {
            try
            {
                // Get the whole table as an object
                Table<TabInfo> t = db.GetTable<TabInfo>();
                //Get the tabs with this ID
                IQueryable<TabInfo> result = from Tabs in t where Tabs.TabID == TabID select Tabs;

                if (result.Count() < 1)
                    return "Nothing found";

                // Loop through the query results
                foreach (TabInfo tab in result)
                {
                    // Delete the tabs
                    t.DeleteOnSubmit(tab);
                    // Raise an event for tab change
                    OnTabChanged(new TabChangedEventArgs(ChangeType.Removed, tab));
                }
                // Commit Changes To The Database
                db.SubmitChanges();
                // Return An Empty String To Show No Errors
                return String.Empty;
            }
            catch (Exception ex)
            {
                // Return The Exception Error Message
                return ex.Message;
            }
        }

        // A method used to remove a general session tab from the database
        public string RemoveTab(String TabName)
        {
            try
            {
                // Get the whole table as an object
                Table<TabInfo> t = db.GetTable<TabInfo>();
                //Get the tabs with this Name
                IQueryable<TabInfo> result = from tabs in t where tabs.TabName == TabName select tabs;

                if (result.Count() < 1)
                    return "Nothing found";

                // Loop through the query results
                foreach (TabInfo tab in result)
                {
                    // Delete the tabs
                    RemoveTab(tab.TabID);                    
                }                
                // Return An Empty String To Show No Errors
                return String.Empty;
            }
            catch (Exception ex)
            {
                // Return The Exception Error Message
                return ex.Message;
            }
        }

        // A method used to retrieve all tabs from the database
        public string GetAllTabs(out List<DraneTor.TabInfo> AllTabs)
        {
            try
            {
                // Get the whole table as an object
                Table<TabInfo> t = db.GetTable<TabInfo>();
                //Get all entries
                IQueryable<TabInfo> result = from tabs in t select tabs;

                // Return a list
                AllTabs = new List<DraneTor.TabInfo>();

                // If the query didn't find anything return this
                if (result.Count() < 1)
                {
                    return "Nothing found";
                }

                // Retrieve the tabs
                foreach (DraneTor.TabInfo tab in result)
                {
                    // These are the tracked rows themselves. Edits to them are written by the next
                    // SubmitChanges on this instance.
                    AllTabs.Add(tab);
                }
                // return an empty string to signify success
                return string.Empty;
            }
            catch (Exception ex)
            {
                AllTabs = null;
                // Return The Exception Error Message
                return ex.Message;
            }
        }

        // A method used to retrieve all tabs not marked as deleted from the database
        public string GetTabsNotDeleted(out List<DraneTor.TabInfo> AllTabs)
        {
            try
            {
                // Get the whole table as an object
                Table<TabInfo> t = db.GetTable<TabInfo>();
                //Get the entries not marked as deleted
                IQueryable<TabInfo> result = from tabs in t where tabs.Deleted == false select tabs;

                // Return a list
                AllTabs = new List<DraneTor.TabInfo>();

                // If the query didn't find anything return this
                if (result.Count() < 1)
                {
                    return "Nothing found";
                }

                // Retrieve the tabs
                foreach (DraneTor.TabInfo tab in result)
                {
                    AllTabs.Add(tab);
                }
                // return an empty string to signify success
                return string.Empty;
            }
            catch (Exception ex)
            {
                AllTabs = null;
                // Return The Exception Error Message
                return ex.Message;
            }
        }

        // A method used to retrieve a tab info from the database
        public string GetTab(int TabID, out DraneTor.TabInfo Tab)
        {
            try
            {
                // Get the whole table as an object
                Table<TabInfo> t = db.GetTable<TabInfo>();
                //Get the entries with this ID
                IQueryable<TabInfo> result = from tabs in t where tabs.TabID == TabID select tabs;

                // Null when the ID is missing. Callers such as GetTabsForUser add that null to
                // their lists.
                Tab = null;
                // If the query didn't find anything return this
                if (result.Count() < 1)
                {
                    return "Nothing found";
                }

                // Get the first result and put in the return param
                Tab = result.First<DraneTor.TabInfo>();
                // return an empty string to signify success
                return string.Empty;
            }
            catch (Exception ex)
            {
                Tab = null;
                // Return The Exception Error Message
                return ex.Message;
            }
        }
        #endregion

        #region tabs management for users

        // A method used to retrieve all tabs connected to a user from the database
        public string GetTabsForUser(int UserID, out List<DraneTor.TabInfo> AllTabs)
        {
            try
            {
                // Get the whole table as an object
                Table<UserTabInfo> t = db.GetTable<UserTabInfo>();
                //Get the entries of this user
                IQueryable<UserTabInfo> result = from userTabs in t where userTabs.UserID == UserID select userTabs;

                // Return a list
                AllTabs = new List<DraneTor.TabInfo>();

                // If the query didn't find anything return this
                if (result.Count() < 1)
                {
                    return "Nothing found";
                }

                // Retrieve the tabs
                foreach (UserTabInfo userTab in result)
                {
                    DraneTor.TabInfo tab = null;
                    // A tab missing from Tabs gives a null entry, and the result is still success.
                    GetTab(userTab.TabID, out tab);
                    AllTabs.Add(tab);
                }
                // return an empty string to signify success
                return string.Empty;
            }
            catch (Exception ex)
            {
                AllTabs = null;
                // Return The Exception Error Message
                return ex.Message;
            }
        }

        // A method used to add users tab info to the system
        public string AddUserToTabs(int UserID, List<int> TabIDs)
        {
            try
            {
                // Get the whole table as an object
                Table<UserTabInfo> t = db.GetTable<UserTabInfo>();

                UserTabInfo userTab = null;
                
                 // This query is deferred. It hits the database again for each TabID, and it never
                 // sees inserts still pending in this loop.
                 IQueryable<int> result = from userTabs in t where userTabs.UserID == UserID select userTabs.TabID;
                // A TabID listed twice, and not yet stored, is inserted twice because pending rows
                // are not in the query. An empty list submits nothing and returns empty.
                foreach (int TabID in TabIDs)
                {
                    bool existing = false;
                    foreach (int existingTabID in result )
                    {
                        if (existingTabID == TabID)
                        { 
                            existing = true;
                            break;
                        }
                    }
                    if (!existing)
                    { 
                        userTab = new UserTabInfo(UserID, TabID);
                        // Insert the user for tab string
                        t.InsertOnSubmit(userTab);
                        // Raised before SubmitChanges. A failed submit leaves handlers having seen
                        // Added.
                        OnUserTabChanged(new UserTabChangedEventArgs(ChangeType.Added, userTab));
                    }
                }

                // Submit the changes
                db.SubmitChanges();

                // Return an empty string to show no errors
                return String.Empty;
            }
            catch (Exception ex)
            {
                // Return The Exception Error Message
                return ex.Message;
            }
        }

        // A method used to remove users tab info from the system
        public string RemoveUserFromTabs(int UserID, List<int> TabIDs)
        {
            try
            {
                // Get the whole table as an object
                Table<UserTabInfo> t = db.GetTable<UserTabInfo>();
                
                UserTabInfo userTab;
                foreach (int TabID in TabIDs)
                {
                    // Single throws when no row, or more than one row, matches. The catch then
                    // returns the message, but deletions for earlier TabIDs in the list are
                    // already committed.
                    userTab = t.Single(ut => ut.UserID == UserID && ut.TabID == TabID);
                    // Delete the user for tab entry
                    t.DeleteOnSubmit(userTab);
                    // Submit the changes
                    db.SubmitChanges();
                    OnUserTabChanged(new UserTabChangedEventArgs(ChangeType.Removed, userTab));
                }               

                // Return an empty string to show no errors
                return String.Empty;
            }
            catch (Exception ex)
            {
                // Return The Exception Error Message
                return ex.Message;
            }
        }
        #endregion

        #region userTabconnect - start connect and terminate connect

        //add a connection to the system, started at the current date time of the database
        public string UserConnectStart(int UserID, int TabID)
        {
            try
            {
                // The start time comes from the database clock, not the caller's. Rows written by
                // different machines then share one time base.
                DateTime now = db.ExecuteQuery<DateTime>("select getdate()").Single<DateTime>();

                //insert a new row into the database
                string insert = "insert into UserTabConnect(UserID, TabID, started, terminated) values({0}, {1}, {2}, {3})";
                // An open connection is a row whose terminated is earlier than started. The
                // UserConnectEnd and connected queries filter on exactly that. 1800-01-01 keeps
                // the row open for any real start time. It also stays inside the SQL DATETIME
                // range, which starts in 1753; DateTime.MinValue would be out of range.
                db.ExecuteCommand(insert, UserID, TabID, now, new DateTime(1800, 1, 1));

                // Return an empty string to show no errors
                return String.Empty;
            }
            catch (Exception ex)
            {
                // Return The Exception Error Message
                return ex.Message;
            }
        }

        public string UserConnectStart(int UserID, int TabID, DateTime now)
        {
            try
            {
                //insert a new row into the database
                string insert = "insert into UserTabConnect(UserID, TabID, started, terminated) values({0}, {1}, {2}, {3})";
                // Same open-row marker as the other overload. If it changes, the terminated <
                // started filters elsewhere must change with it.
                db.ExecuteCommand(insert, UserID, TabID, now, new DateTime(1800, 1, 1));

                // Return an empty string to show no errors
                return String.Empty;
            }
            catch (Exception ex)
            {
                // Return The Exception Error Message
                return ex.Message;
            }
        }

        //ends the current connection with an id based on the terminate time
        public string UserConnectEnd(int userTabConnectID)
        {
            try
            {
                // Get the whole table as an object
                Table<UserTabConnectInfo> t = db.GetTable<UserTabConnectInfo>();

                //Get the connections with this id
                IQueryable<UserTabConnectInfo> result = from userTabConnect in t where userTabConnect.id == userTabConnectID
                                                        && userTabConnect.terminated < userTabConnect.started select userTabConnect;

                // If no connections found with this ID
                if (result.Count() < 1)
                    return "Nothing found";

                // Termination time comes from the database clock, matching starts recorded by the
                // getdate() overload.
                DateTime termination = db.ExecuteQuery<DateTime>("select getdate()").Single<DateTime>();

                // id is the identity primary key, so at most one row can match. Single cannot find
                // duplicates here.
                result.Single<UserTabConnectInfo>().terminated = termination;
                // Commit Changes To The Database
                db.SubmitChanges();

                // Return an empty string to show no errors
                return String.Empty;
                


            }
            catch (Exception ex)
            {
                // Return The Exception Error Message
                return ex.Message;
            }
        }

        public string UserConnectEnd(int userTabConnectID, DateTime now)
        {
            try
            {
                // Get the whole table as an object
                Table<UserTabConnectInfo> t = db.GetTable<UserTabConnectInfo>();

                //Get the connections with this id
                IQueryable<UserTabConnectInfo> result = from userTabConnect in t where userTabConnect.id == userTabConnectID
                                                        && userTabConnect.terminated < userTabConnect.started
                                                        select userTabConnect;

                // If no connections found with this ID
                if (result.Count() < 1)
                    return "Nothing found";

                // The given time is stored as is. A value earlier than started leaves the row
                // still counted as open.
                result.Single<UserTabConnectInfo>().terminated = now;
                // Commit Changes To The Database
                db.SubmitChanges();

                // Return an empty string to show no errors
                return String.Empty;
            }
            catch (Exception ex)
            {
                // Return The Exception Error Message
                return ex.Message;
            }            
        }

        //ends the current connection with the parameter being the id of the user and tab
        public string UserConnectEnd(int userID, int tabID)
        {
            try
            {
                // Get the whole table as an object
                Table<UserTabConnectInfo> t = db.GetTable<UserTabConnectInfo>();

                //Get the connections with this id
                IQueryable<UserTabConnectInfo> result = from userTabConnect in t where userTabConnect.UserID == userID
                                                        && userTabConnect.TabID == tabID
                                                        && userTabConnect.terminated < userTabConnect.started select userTabConnect;

                // If no connections found with this ID
                if (result.Count() < 1)
                    return "Nothing found";

                DateTime termination = db.ExecuteQuery<DateTime>("select getdate()").Single<DateTime>();

                // Every open connection for this user and tab is closed with the same time.
                foreach (UserTabConnectInfo userTab in result)
                    userTab.terminated = termination;

                // Commit Changes To The Database
                db.SubmitChanges();

                // Return an empty string to show no errors
                return String.Empty;
            }
            catch (Exception ex)
            {
                // Return The Exception Error Message
                return ex.Message;
            }
        }

        public string UserConnectEnd(int userID, int tabID, DateTime now)
        {
            try
            {
                // Get the whole table as an object
                Table<UserTabConnectInfo> t = db.GetTable<UserTabConnectInfo>();

                //Get the connections with this id
                IQueryable<UserTabConnectInfo> result = from userTabConnect in t
                                                        where userTabConnect.UserID == userID
                                                        && userTabConnect.TabID == tabID
                                                        && userTabConnect.terminated < userTabConnect.started
                                                        select userTabConnect;

                // If no connections found with this ID
                if (result.Count() < 1)
                    return "Nothing found";

                // All open rows for the pair take this time. If it is earlier than their start,
                // they stay open.
                foreach (UserTabConnectInfo userTab in result)
                    userTab.terminated = now;
                // Commit Changes To The Database
                db.SubmitChanges();

                // Return an empty string to show no errors
                return String.Empty;
            }
            catch (Exception ex)
            {
                // Return The Exception Error Message
                return ex.Message;
            }
        }

        //retrieves the users currently connected to the given tab

        public string GetUsersTabConnected(int TabID, out List<DraneTor.UserInfo> users)
        {
            try
            {
                // Get the whole table as an object
                Table<UserTabConnectInfo> t = db.GetTable<UserTabConnectInfo>();

                //Get the connections with this id
                IQueryable<UserTabConnectInfo> result = from userTabConnect in t
                                                        where userTabConnect.TabID == TabID
                                                        && userTabConnect.started < DateTime.Now
                                                        && userTabConnect.started > userTabConnect.terminated
                                                        select userTabConnect;
                // Created before the empty check, so "Nothing found" comes with an empty list.
                users = new List<DraneTor.UserInfo>();
                // If no connections found with this ID
                if (result.Count() < 1)
                    return "Nothing found";

                foreach (UserTabConnectInfo userTab in result)
                {
                    DraneTor.UserInfo user = null;
                    // A connection row whose user no longer exists adds a null entry.
                    GetUser(userTab.UserID, out user);
                    users.Add(user);
                }
                
                // Return an empty string to show no errors
                return String.Empty;
            }
            catch (Exception ex)
            {
                users = null;
                // Return The Exception Error Message
                return ex.Message;
            }            
        }        

        /// <summary>
        /// result is false on any exception as well as when nothing matches. Callers must check the
        /// returned string to tell the two apart.
        /// </summary>
        public string IsUserTabConnected(int UserID, int TabID, out bool result)
        {
            try
            {
                // Get the whole table as an object
                Table<UserTabConnectInfo> t = db.GetTable<UserTabConnectInfo>();

                //Get the connections with this id
                IQueryable<UserTabConnectInfo> temp = from userTabConnect in t
                                                        where userTabConnect.TabID == TabID
                                                        && userTabConnect.UserID == UserID
                                                        && userTabConnect.started < DateTime.Now
                                                        && userTabConnect.started > userTabConnect.terminated
                                                        select userTabConnect;
                result = true;
                // If no connections found with this ID
                if (temp.Count() < 1)
                    result = false;

                // Return an empty string to show no errors
                return String.Empty;
            }
            catch (Exception ex)
            {
                result = false;
                // Return The Exception Error Message
                return ex.Message;
            }
        }

        /// <summary>
        /// Returns the user's newest open connection, and as a side effect closes every older open
        /// one. That is why this read method calls SubmitChanges. result stays null when the user
        /// has no open connection.
        /// </summary>
        public string GetUserTabConnected(int userID, out UserTabConnectInfo result)
        {
            try
            {
                // Get the whole table as an object
                Table<UserTabConnectInfo> t = db.GetTable<UserTabConnectInfo>();

                //Get the connections with this id
                IOrderedQueryable<UserTabConnectInfo> temp = (from userTabConnect in t
                                                              where userTabConnect.UserID == userID
                                                              && userTabConnect.started < DateTime.Now
                                                              && userTabConnect.started > userTabConnect.terminated
                                                              select userTabConnect).OrderByDescending(userTabConnect => userTabConnect.started);

                result = null;

                // If connections found with this ID
                if (temp.Count() > 0)
                {
                    // Never read before the first row sets it. The first branch always runs first.
                    DateTime currentDate = DateTime.MinValue;
                    bool first = true;
                    foreach (UserTabConnectInfo info in temp)
                    {
                        if (first)
                        {
                            result = info;
                            first = false;
                            // A row whose start equals the kept row's start gets terminated ==
                            // started. It no longer counts as open, since open means terminated <
                            // started.
                            currentDate = info.started;
                        }
                        else
                        {
                            // Every older open row is closed at the start time of the next newer
                            // one. Example: open rows started at 10:00, 09:00 and 08:00. The 10:00
                            // row is returned; the 09:00 row gets terminated = 10:00 and the 08:00
                            // row gets 09:00. After the submit, only the newest row still meets
                            // terminated < started.
                            info.terminated = currentDate;
                            currentDate = info.started;
                        }
                    }
                }
                // Commit Changes To The Database
               db.SubmitChanges();

                // Return an empty string to show no errors
                return String.Empty;
            }
            catch (Exception ex)
            {
                result = null;
                // Return The Exception Error Message
                return ex.Message;
            }
        }
        #endregion 

        #region user conversations

        //adding a new conversation to the database either to the session room of private. 
        //DestinationID is a field for the id of the user that the conversation is
        //affected. if it's 0 then every one is affected
        public string UserConversation(int UserID, int TabID, int DestinationID, String Text)
        {
            try
            {
                // Sent time comes from the database clock. The overload below takes it from the
                // caller instead.
                DateTime now = db.ExecuteQuery<DateTime>("select getdate()").Single<DateTime>();

                // Get the whole table as an object
                Table<UserConversationInfo> t = db.GetTable<UserConversationInfo>();

                // id is an identity column, so the database assigns it on submit.
                UserConversationInfo newUserConverasation = new UserConversationInfo(UserID, TabID, DestinationID, now, Text);
                // Insert the conversation
                t.InsertOnSubmit(newUserConverasation);

                // Submit the changes
                db.SubmitChanges();

                // Return an empty string to show no errors
                return String.Empty;
            }
            catch (Exception ex)
            {
                // Return The Exception Error Message
                return ex.Message;
            }
        }

        /// <summary>
        /// The caller's time is stored unchanged, so ordering by sent mixes clocks if both
        /// overloads are used.
        /// </summary>
        public string UserConversation(int UserID, int TabID, int DestinationID, String Text, DateTime now)
        {
            try
            {
                // Get the whole table as an object
                Table<UserConversationInfo> t = db.GetTable<UserConversationInfo>();

                UserConversationInfo newUserConverasation = new UserConversationInfo(UserID, TabID, DestinationID, now, Text);
                // Insert the conversation
                t.InsertOnSubmit(newUserConverasation);

                // Submit the changes
                db.SubmitChanges();

                // Return an empty string to show no errors
                return String.Empty;
            }
            catch (Exception ex)
            {
                // Return The Exception Error Message
                return ex.Message;
            }
        }

        #endregion
    }
}

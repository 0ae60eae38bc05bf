/*
 * Sets up a database through ClientDbInterfaces using the connection string given as the first
 * argument. It creates the tables, adds one tab and two users, links both users to the tab and
 * prints that tab's users. Each call's error text is appended to one string. If any text was
 * gathered, the program prints it and returns 1.
 */
using System;
using System.Collections.Generic;
using DraneTor;

namespace ClientDbLibExample
{
    // Prepares a database: creates the tables, adds a tab and two users on it, prints the tab's users.
    // Usage: mono ClientDbLibExample.exe "connection string"
    static class Program
    {
        static int Main(string[] args)
        {
            // The connection string must be passed as the first argument; run with none, args[0]
            // throws IndexOutOfRangeException.
            ClientDbInterfaces db = new ClientDbInterfaces(args[0]);
            string err = db.CreateTableUsers() + db.CreateTableTabs() + db.CreateTableUserTab()
                       + db.CreateTableUserTabConnect() + db.CreateTableUserConversation();
            TabInfo tab;
            UserInfo first, second;
            err += db.AddTab(new TabInfo(0, "Lobby", false), out tab);
            err += db.AddUser(new UserInfo(0, true, "Smith", "Anna", "127.0.0.1", "Oslo", 0, false, "pwd", "anna", 5000), out first);
            err += db.AddUser(new UserInfo(0, false, "Jones", "Bob", "127.0.0.1", "Bergen", 0, false, "pwd", "bob", 5001), out second);
            // Success shows as an empty string, so the users are linked to the tab only when no
            // earlier call reported anything.
            if (err.Length == 0)
                err = db.AddUserToTabs(first.UserID, new List<int> { tab.TabID }) + db.AddUserToTabs(second.UserID, new List<int> { tab.TabID });
            List<UserInfo> users;
            if (err.Length == 0)
                err = db.GetUsersForTab(tab.TabID, out users);
            else
                users = new List<UserInfo>();
            if (err.Length > 0)
            {
                Console.WriteLine("Error: " + err);
                return 1;
            }
            Console.WriteLine("Users of tab " + tab.TabID + " (" + tab.TabName + "):");
            foreach (UserInfo user in users)
                Console.WriteLine("  " + user.UserID + " " + user.FirstName + " " + user.FamilyName + " (" + user.NickName + ")");
            return 0;
        }
    }
}

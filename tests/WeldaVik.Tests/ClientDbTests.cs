/*
 * Tests ClientDbInterfaces against a StandIn server whose five tables the constructor creates.
 * Every method reports through its returned string, "" on success or an error text such as
 * "Nothing found" compared exactly. Results come back through out parameters. Change events are
 * collected as their changeType names in raise order, so each test checks which calls raised
 * events. Reads often go through Fresh so they show what was stored, not what the writing instance
 * still holds.
 */
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Linq;
using System.Threading;
using DraneTor;
using Xunit;

namespace WeldaVik.Tests
{
  // ClientDbInterfaces against the SQL Server stand-in, one database per test.
  public class ClientDbTests : IDisposable
  {
    readonly StandIn
      standIn = new StandIn();
    readonly ClientDbInterfaces
      db;

    public ClientDbTests()
    {
      db = new ClientDbInterfaces(standIn.ConnectionString);
      Assert.Equal("", db.CreateTableUsers() + db.CreateTableTabs() + db.CreateTableUserTab()
        + db.CreateTableUserTabConnect() + db.CreateTableUserConversation());
    }

    public void Dispose()
    {
      // Only the server and its folder are cleaned up; the tables go with the deleted database
      // file.
      standIn.Dispose();
    }

    // A second instance reads what the database holds, not what a DataContext keeps.
    ClientDbInterfaces Fresh()
    {
      return new ClientDbInterfaces(standIn.ConnectionString);
    }

    static UserInfo User(string familyName, string firstName, bool deleted)
    {
      // UserID 0 is what the tests pass before AddUser numbers the user; the nickname is the
      // lowercase first name, so "Anna" gives "anna", and deleted decides whether
      // GetUsersNotDeleted lists the user.
      return new UserInfo(0, false, familyName, firstName, "127.0.0.1", "Oslo", 1, deleted, "pwd", firstName.ToLower(), 5000);
    }

    [Fact]
    public void CreateTableDropsTheOldTable()
    {
      UserInfo
        added;
      Assert.Equal("", db.AddUser(User("Smith", "Anna", false), out added));
      // Creating the Users table again empties it, so a fresh reader gets "Nothing found" rather
      // than an empty list.
      Assert.Equal("", db.CreateTableUsers());
      List<UserInfo>
        users;
      Assert.Equal("Nothing found", Fresh().GetAllUsers(out users));
    }

    [Fact]
    public void UsersAreAddedChangedListedAndRemoved()
    {
      List<string>
        changes = new List<string>();
      // The handler casts the EventArgs, so raising UserChanged with another EventArgs type would
      // throw inside it.
      db.UserChanged += (s, e) => changes.Add(((UserChangedEventArgs)e).changeType.ToString());
      UserInfo
        anna, bob, same, changed, found;
      Assert.Equal("", db.AddUser(User("Smith", "Anna", false), out anna));
      Assert.Equal("", db.AddUser(User("Jones", "Bob", true), out bob));
      // IDs come out as 1 and 2 in the order users were added.
      Assert.Equal(new[] { 1, 2 }, new[] { anna.UserID, bob.UserID });
      // A second identical user is refused with "Duplicated User!" and the out value is null.
      Assert.Equal("Duplicated User!", db.AddUser(User("Jones", "Bob", true), out same));
      Assert.Null(same);

      UserInfo
        annie = User("Smith", "Anna", false);
      // ChangeUser picks the row by UserID, so this object with ID 1 overwrites Anna's row, here
      // with nickname "annie".
      annie.UserID = 1;
      annie.NickName = "annie";
      Assert.Equal("", db.ChangeUser(annie, out changed));
      Assert.Equal("", Fresh().GetUser(1, out found));
      Assert.Equal("annie", found.NickName);
      Assert.Equal("", db.GetUser(2, out bob));
      bob.Location = "Bergen";
      // Bob is read back and changed whole, which keeps his deleted flag so he stays out of the
      // not-deleted list below.
      Assert.Equal("", db.ChangeUser(bob, out changed));
      Assert.Equal("", Fresh().GetUser(2, out found));
      Assert.Equal("Bergen", found.Location);

      List<UserInfo>
        all, notDeleted;
      Assert.Equal("", Fresh().GetAllUsers(out all));
      // All users come back in ID order; GetUsersNotDeleted leaves out Bob, who was added as
      // deleted.
      Assert.Equal(new[] { "Anna", "Bob" }, all.Select(u => u.FirstName));
      Assert.Equal("", Fresh().GetUsersNotDeleted(out notDeleted));
      Assert.Equal(new[] { "Anna" }, notDeleted.Select(u => u.FirstName));

      Assert.Equal("", db.RemoveUser(2));
      // Users can be removed by ID or by family and first name; after both removals the table
      // reports "Nothing found".
      Assert.Equal("", db.RemoveUser("Smith", "Anna"));
      Assert.Equal("Nothing found", Fresh().GetAllUsers(out all));
      // Six events for six successful calls: the refused duplicate raises none.
      Assert.Equal("Added Added Modified Modified Removed Removed", string.Join(" ", changes));
    }

    [Fact]
    public void TabsAreAddedChangedListedAndRemoved()
    {
      List<string>
        changes = new List<string>();
      db.TabChanged += (s, e) => changes.Add(((TabChangedEventArgs)e).changeType.ToString());
      TabInfo
        lobby, games, same, changed, found;
      Assert.Equal("", db.AddTab(new TabInfo(0, "Lobby", false), out lobby));
      Assert.Equal("", db.AddTab(new TabInfo(0, "Games", true), out games));
      Assert.Equal(new[] { 1, 2 }, new[] { lobby.TabID, games.TabID });
      // The name alone makes the tab a duplicate here, since the deleted flag differs from the
      // stored Lobby.
      Assert.Equal("Duplicated Tab!", db.AddTab(new TabInfo(0, "Lobby", true), out same));

      // ChangeTab finds the tab by TabID, so ID 1 renames Lobby to Hall.
      Assert.Equal("", db.ChangeTab(new TabInfo(1, "Hall", false), out changed));
      Assert.Equal("", Fresh().GetTab(1, out found));
      Assert.Equal("Hall", found.TabName);
      Assert.Equal("", db.GetTab(2, out games));
      games.TabName = "Board games";
      Assert.Equal("", db.ChangeTab(games, out changed));
      Assert.Equal("", Fresh().GetTab(2, out found));
      Assert.Equal("Board games", found.TabName);

      List<TabInfo>
        all, notDeleted;
      Assert.Equal("", Fresh().GetAllTabs(out all));
      // All tabs come back in ID order; the deleted tab is missing from GetTabsNotDeleted.
      Assert.Equal(new[] { "Hall", "Board games" }, all.Select(t => t.TabName));
      Assert.Equal("", Fresh().GetTabsNotDeleted(out notDeleted));
      Assert.Equal(new[] { "Hall" }, notDeleted.Select(t => t.TabName));

      Assert.Equal("", db.RemoveTab(2));
      Assert.Equal("", db.RemoveTab("Hall"));
      Assert.Equal("Nothing found", Fresh().GetAllTabs(out all));
      Assert.Equal("Added Added Modified Modified Removed Removed", string.Join(" ", changes));
    }

    [Fact]
    public void UsersAreAssignedToTabsOnceAndRemovedFromThem()
    {
      UserInfo
        user;
      TabInfo
        tab;
      db.AddUser(User("Smith", "Anna", false), out user);
      db.AddUser(User("Jones", "Bob", false), out user);
      foreach (string name in new[] { "Lobby", "Games", "News" })
        db.AddTab(new TabInfo(0, name, false), out tab);
      List<string>
        changes = new List<string>();
      db.UserTabChanged += (s, e) => changes.Add(((UserTabChangedEventArgs)e).changeType.ToString());

      Assert.Equal("", db.AddUserToTabs(1, new List<int> { 1, 2 }));
      // Tab 2 is already assigned to user 1; the call still returns "" and the event count below
      // shows it adds only tab 3.
      Assert.Equal("", db.AddUserToTabs(1, new List<int> { 2, 3 }));
      Assert.Equal("", db.AddUserToTabs(2, new List<int> { 1 }));
      List<TabInfo>
        tabs;
      Assert.Equal("", Fresh().GetTabsForUser(1, out tabs));
      // User 1 ends with three tabs after two calls, and tab 1 lists both users.
      Assert.Equal(new[] { "Lobby", "Games", "News" }, tabs.Select(t => t.TabName));
      List<UserInfo>
        users;
      Assert.Equal("", Fresh().GetUsersForTab(1, out users));
      Assert.Equal(new[] { "Anna", "Bob" }, users.Select(u => u.FirstName));

      Assert.Equal("", db.RemoveUserFromTabs(1, new List<int> { 1, 2 }));
      Assert.Equal("", Fresh().GetTabsForUser(1, out tabs));
      Assert.Equal(new[] { "News" }, tabs.Select(t => t.TabName));
      // Four Added events: two, then one for tab 3 only, then one for user 2; each removed tab
      // raises one Removed.
      Assert.Equal("Added Added Added Added Removed Removed", string.Join(" ", changes));
    }

    [Fact]
    public void ConnectionsStartAndEnd()
    {
      UserInfo
        user;
      db.AddUser(User("Smith", "Anna", false), out user);
      db.AddUser(User("Jones", "Bob", false), out user);
      DateTime
        hourAgo = DateTime.Now.AddHours(-1);
      // Three connections start an hour back; the fourth uses the overload without a time and
      // starts later than they do.
      Assert.Equal("", db.UserConnectStart(1, 1, hourAgo));
      Assert.Equal("", db.UserConnectStart(2, 1, hourAgo));
      Assert.Equal("", db.UserConnectStart(2, 2, hourAgo));
      Assert.Equal("", db.UserConnectStart(1, 2));
      // The short sleep makes the later reads come after that last start.
      Thread.Sleep(50);

      bool
        connected;
      Assert.Equal("", db.IsUserTabConnected(1, 1, out connected));
      Assert.True(connected);
      List<UserInfo>
        users;
      // GetUsersTabConnected takes a tab ID and lists the users connected on it.
      Assert.Equal("", db.GetUsersTabConnected(1, out users));
      Assert.Equal(new[] { "Anna", "Bob" }, users.Select(u => u.FirstName));

      // the newest open connection comes back, the older ones are closed
      UserTabConnectInfo
        newest;
      // GetUserTabConnected takes a user ID and returns that user's newest open connection, here
      // on tab 2.
      Assert.Equal("", db.GetUserTabConnected(1, out newest));
      Assert.Equal(2, newest.TabID);
      Assert.Equal("", Fresh().IsUserTabConnected(1, 1, out connected));
      Assert.False(connected);

      Assert.Equal("", db.UserConnectEnd(newest.id));
      // Ending a connection that is already ended finds no row, so ending twice gives "Nothing
      // found".
      Assert.Equal("Nothing found", Fresh().UserConnectEnd(newest.id, DateTime.Now));
      // Connections can also be ended by user and tab, with or without an explicit time.
      Assert.Equal("", db.UserConnectEnd(2, 1, DateTime.Now));
      Assert.Equal("", db.UserConnectEnd(2, 2));
      // With every connection ended neither tab has connected users, which reads as "Nothing
      // found".
      Assert.Equal("Nothing found", Fresh().GetUsersTabConnected(1, out users));
      Assert.Equal("Nothing found", Fresh().GetUsersTabConnected(2, out users));
    }

    [Fact]
    public void ConversationsAreStoredWithTheirIds()
    {
      DateTime
        sent = new DateTime(2026, 1, 2, 3, 4, 5);
      // Without a time the conversation is stamped with the current time, checked below to lie
      // within the last minute; with a time that exact value is stored.
      Assert.Equal("", db.UserConversation(1, 1, 0, "hello all"));
      Assert.Equal("", db.UserConversation(1, 1, 2, "hi Bob", sent));
      List<UserConversationInfo>
        rows = new DataContext(standIn.ConnectionString).GetTable<UserConversationInfo>().OrderBy(c => c.id).ToList();
      // Rows get IDs 1 and 2 in insertion order; DestinationID 0 is kept as given.
      Assert.Equal(new[] { "1 0 hello all", "2 2 hi Bob" }, rows.Select(r => r.id + " " + r.DestinationID + " " + r.text));
      Assert.InRange(rows[0].sent, DateTime.Now.AddMinutes(-1), DateTime.Now);
      Assert.Equal(sent, rows[1].sent);
    }

    [Fact]
    public void UnknownIdsAreReported()
    {
      UserInfo
        user;
      TabInfo
        tab;
      // Error texts differ per method and in case: RemoveUser says "User not Found", and for tabs
      // only ChangeTab says "Tab not found". These are compared exactly, so any wording change
      // breaks them.
      Assert.Equal("User not found", db.GetUser(7, out user));
      Assert.Equal("User not found", db.ChangeUser(new UserInfo(7, false, "", "", "", "", 0, false, "", "", 0), out user));
      Assert.Equal("User not Found", db.RemoveUser(7));
      Assert.Equal("Nothing found", db.GetTab(7, out tab));
      Assert.Equal("Tab not found", db.ChangeTab(new TabInfo(7, "x", false), out tab));
      Assert.Equal("Nothing found", db.RemoveTab(7));
      Assert.Equal("Nothing found", db.UserConnectEnd(7, 7));
    }
  }
}

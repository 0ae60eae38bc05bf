/*
 * Tests the chat service end to end. Each test gets its own StandIn database with the connection
 * and conversation tables, starts WeldaVik.exe against it, and waits for its listen line. Join
 * then connects clients in a fixed order and waits for each join to settle. The tests check three
 * things: the callbacks each Client collected, the rows read back through a new DataContext, and
 * the service log file. Dispose stops the service before the database server.
 */
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.IO;
using System.Linq;
using System.Threading;
using DraneTor;
using Xunit;

namespace WeldaVik.Tests
{
  public class ChatServiceTests : IDisposable
  {
    readonly StandIn
      standIn = new StandIn();
    readonly Service
      service;
    readonly ClientDbInterfaces
      db;

    public ChatServiceTests()
    {
      db = new ClientDbInterfaces(standIn.ConnectionString);
      // Both calls return "" on success, so the concatenation equals "" only if neither returned
      // an error text.
      Assert.Equal("", db.CreateTableUserTabConnect() + db.CreateTableUserConversation());
      service = new Service(null, standIn.ConnectionString);
      // Returning only after the listen line keeps tests from opening channels before the endpoint
      // exists.
      service.Program.WaitFor("Chat service listen on endpoint");
    }

    public void Dispose()
    {
      // The service goes first so WeldaVik.exe stops before its database server is killed and its
      // folder deleted.
      service.Dispose();
      standIn.Dispose();
    }

    List<UserTabConnectInfo> Connections(int userID)
    {
      // A new DataContext per call reads the current rows; ordering by id puts a user's oldest
      // connection at index 0.
      return new DataContext(standIn.ConnectionString).GetTable<UserTabConnectInfo>().Where(c => c.UserID == userID).OrderBy(c => c.id).ToList();
    }

    // Clients of users 1, 2, ... each joined on its tab, one after the other.
    List<Client> Join(params int[] tabs)
    {
      List<Client>
        clients = new List<Client>();
      for (int i = 0; i < tabs.Length; i++)
      {
        clients.Add(new Client(service.Addr));
        // User IDs are i + 1, so Join(1, 1, 2) puts users 1 and 2 on tab 1 and user 3 on tab 2.
        clients[i].Chat.Join(new UserTabInfo(i + 1, tabs[i]));
        // Waiting for this user's join line before the next one keeps the service's join order
        // equal to the argument order.
        service.Program.WaitFor("Join: UserID = " + (i + 1));
        // Wait gives up silently after its timeout; the later Expect calls are what fail if a
        // UserEnter never came.
        for (int j = 0; j < i; j++)
          if (tabs[j] == tabs[i])
            clients[j].Wait("UserEnter " + (i + 1) + " " + tabs[i]);
      }
      return clients;
    }

    [Fact]
    public void JoinEndsTheOldConnectionAndTellsTheOthersOnTheTab()
    {
      // An hour-old connection of user 2 on tab 1 means Join finds an earlier connection for that
      // user and tab.
      Assert.Equal("", db.UserConnectStart(2, 1, DateTime.Now.AddHours(-1)));
      List<Client>
        clients = Join(1, 1, 2);
      // Only user 1 shares tab 1 with user 2 and joined before it, so only client 0 hears
      // UserEnter 2 1.
      clients[0].Expect("UserEnter 2 1");
      clients[1].Expect();
      clients[2].Expect();
      List<UserTabConnectInfo>
        rows = Connections(2);
      Assert.Equal(2, rows.Count);
      // The older row now has terminated after started, while the new row's terminated lies before
      // started, which these tests take as not yet ended.
      Assert.True(rows[0].terminated > rows[0].started);
      Assert.True(rows[1].terminated < rows[1].started);
      Assert.Contains("Chat service Join: UserID = 2, TabID = 1", File.ReadAllText(service.LogPath));
      clients.ForEach(c => c.Dispose());
    }

    [Fact]
    public void SwitchTabsMovesTheConnectionAndTellsTheNewTab()
    {
      List<Client>
        clients = Join(1, 1, 2);
      // Client 1, user 2 on tab 1, expects nothing, so the switch sends no UserLeave to the old
      // tab.
      clients[0].Chat.SwitchTabs(new UserTabInfo(1, 1), 2);
      clients[2].Expect("UserEnter 1 2");
      clients[1].Expect();
      List<UserTabConnectInfo>
        rows = Connections(1);
      Assert.Equal(new[] { 1, 2 }, rows.Select(r => r.TabID));
      Assert.True(rows[0].terminated > rows[0].started);
      Assert.True(rows[1].terminated < rows[1].started);
      clients.ForEach(c => c.Dispose());
    }

    [Fact]
    public void SayReachesTheTabOrTheOneUser()
    {
      // Users 1, 2 and 3 share tab 1 and user 4 is alone on tab 2.
      List<Client>
        clients = Join(1, 1, 1, 2);
      // Client 1 is user 2 but claims UserID 1; the expectations and stored rows show this message
      // is neither delivered nor stored.
      clients[1].Chat.Say(new UserConversationInfo(1, 1, 0, DateTime.Now, "not from one"));
      clients[0].Chat.Say(new UserConversationInfo(1, 1, 0, DateTime.Now, "hello all"));
      // DestinationID 3 addresses only user 3, while DestinationID 0 reaches the tab; the sender
      // gets no Receive of its own message.
      clients[0].Chat.Say(new UserConversationInfo(1, 1, 3, DateTime.Now, "hi three"));
      clients[2].Expect("Receive 1 hello all", "Receive 1 hi three");
      clients[1].Expect("UserEnter 3 1", "Receive 1 hello all");
      clients[0].Expect("UserEnter 2 1", "UserEnter 3 1");
      clients[3].Expect();
      List<UserConversationInfo>
        rows = new DataContext(standIn.ConnectionString).GetTable<UserConversationInfo>().OrderBy(c => c.id).ToList();
      Assert.Equal(new[] { "1 1 0 hello all", "1 1 3 hi three" }, rows.Select(r => r.UserID + " " + r.TabID + " " + r.DestinationID + " " + r.text));
      clients.ForEach(c => c.Dispose());
    }

    [Fact]
    public void LeaveEndsTheConnectionAndTellsTheOthers()
    {
      List<Client>
        clients = Join(1, 1);
      bool
        connected;
      // Client 0 is user 1 but asks to leave for user 2; after the pause user 2 is still
      // connected.
      clients[0].Chat.Leave(new UserTabInfo(2, 1));
      Thread.Sleep(1000);
      Assert.Equal("", db.IsUserTabConnected(2, 1, out connected));
      Assert.True(connected);
      clients[1].Chat.Leave(new UserTabInfo(2, 1));
      clients[0].Expect("UserEnter 2 1", "UserLeave 2 1");
      Assert.Equal("", db.IsUserTabConnected(2, 1, out connected));
      Assert.False(connected);
      clients.ForEach(c => c.Dispose());
    }

    [Fact]
    public void AUserWhoseClientIsGoneLeavesAndTheOthersStillGetTheMessage()
    {
      List<Client>
        clients = Join(1, 1, 1);
      // Aborting client 1 leaves user 2 with a dead channel; the sleep gives the abort time before
      // the broadcast.
      clients[1].Dispose();
      Thread.Sleep(1000);
      clients[0].Chat.Say(new UserConversationInfo(1, 1, 0, DateTime.Now, "hello all"));
      // Client 2 hears UserLeave 2 1 before the message, and the database then shows user 2's
      // connection ended.
      clients[2].Expect("UserLeave 2 1", "Receive 1 hello all");
      clients[0].Expect("UserEnter 2 1", "UserEnter 3 1", "UserLeave 2 1");
      bool
        connected;
      Assert.Equal("", db.IsUserTabConnected(2, 1, out connected));
      Assert.False(connected);
      clients.ForEach(c => c.Dispose());
    }

    [Fact]
    public void LeaveFromATabWithoutConnectionIsLoggedAndNotBroadcast()
    {
      List<Client>
        clients = Join(1, 1);
      // User 2 has no connection on tab 5, so the service logs the UserConnectEnd error and sends
      // no UserLeave.
      clients[1].Chat.Leave(new UserTabInfo(2, 5));
      service.Program.WaitFor("Chat service Leave (UserConnectEnd) error: Nothing found");
      clients[0].Expect("UserEnter 2 1");
      Assert.Contains("Leave (UserConnectEnd) error: Nothing found", File.ReadAllText(service.LogPath));
      clients.ForEach(c => c.Dispose());
    }
  }
}

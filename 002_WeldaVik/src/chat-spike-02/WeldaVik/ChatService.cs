/*
 * Runs a duplex chat service in which each client session joins as a user on a tab, and messages
 * and presence changes go only to other users on the same tab. Join, SwitchTabs and Leave record
 * when a connection starts and ends through ClientDbInterfaces, whose calls return an empty string
 * on success and an error text otherwise. Say stores each message before delivering it. Shared
 * static dictionaries map each user ID to a handler bound to its session and to the user's current
 * tab, all guarded by one static lock. BroadcastMessage walks a snapshot of those handlers, and
 * each handler forwards the event to its own session's callback channel, while errors go to the
 * console and to the file named by the logPath setting.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.ServiceModel;
using System.IO;
using System.Configuration;
using DraneTor;

namespace WeldaVik
{
  /// <summary>
  /// Kind of event carried in ChatEventArgs; MyEventHandler uses it to pick which client callback
  /// to call.
  /// </summary>
  public enum MessageType
  {
    Receive,
    UserEnter,
    UserLeave,
    /// <summary>
    /// Receiving clients get this through UserEnter, so a user arriving by a tab switch looks like
    /// a new entry on that tab.
    /// </summary>
    UserSwitchTab
  };

  /// <summary>
  /// PerSession gives each client session its own instance, so callback, joinedUserTab and the log
  /// fields belong to one client. Multiple lets calls run concurrently, which is why the shared
  /// static dictionaries are touched only under syncObj.
  /// </summary>
  [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Multiple)]
  public class ChatService : IChat
  {
    /// <summary>
    /// Delegates and their instances
    /// each instance simbolises a person
    /// </summary>
    public delegate void ChatEventHandler(object sender, ChatEventArgs e);

    /// <summary>
    /// Holds one entry per user ID: the MyEventHandler delegate of the session that last joined as
    /// that user. A repeat Join from a new session therefore sends later deliveries to the newest
    /// session.
    /// </summary>
    static private Dictionary<int, ChatEventHandler> chatters =
      new Dictionary<int, ChatEventHandler>();

    /// <summary>
    /// Holds the current tab of each user ID and is kept in step with chatters; BroadcastMessage
    /// reads it through GetTab to choose recipients.
    /// </summary>
    static private Dictionary<int, int> userTabConnected = 
      new Dictionary<int, int>();

    private System.IO.StreamWriter logWriter;

    /// <summary>
    /// Set by Join or SwitchTabs from the current operation context; MyEventHandler sends through
    /// it.
    /// </summary>
    private IChatCallback callback = null;
    /// <summary>
    /// The user and tab this session last acted for; Say and Leave ignore requests for any other
    /// user ID.
    /// </summary>
    private UserTabInfo joinedUserTab = null;
    private ClientDbInterfaces InterfaceDb = new ClientDbInterfaces();

    /// <summary>
    /// Static, so all sessions share one lock for the dictionaries and the log file.
    /// </summary>
    static private Object syncObj = new Object();

    private string logPath = null;

    /// <summary>
    /// Runs once per session. A missing logPath setting leaves logPath null, and WriteLog then
    /// fails on each write and reports only to the console.
    /// </summary>
    public ChatService()
    {
      try
      {
        logPath = ConfigurationManager.AppSettings["logPath"];
      }
      catch (Exception e)
      {
        string str = DateTime.Now.ToString() + " Failed to create log file error: " + e.Message;
        System.Console.WriteLine(str);
      }
    }

    /// <summary>
    /// Opens the file in append mode for each line and closes it again. This runs under syncObj, so
    /// concurrent sessions never write to the file at the same time, and any failure is reported to
    /// the console only.
    /// </summary>
    private void WriteLog(string str)
    {
      lock (syncObj)
      {
        try
        {
          logWriter = new System.IO.StreamWriter(
            logPath,    // The relative or absolute path to the file to write to. 
            true);      // Determines whether data is to be appended to the file. If the file exists and append is false, the file is overwritten.

          logWriter.WriteLine(str);
          logWriter.Flush();
          logWriter.Close();
        }
        catch (Exception ex)
        {
          string msg = DateTime.Now.ToString() + " Failed to reopen log file error: " + ex.Message;
          System.Console.WriteLine(msg);
        }
      }
    }

    /// <summary>
    /// Scans the keys for the user ID and returns its handler, or null when the user isn't in
    /// chatters.
    /// </summary>
    private ChatEventHandler getPersonHandler(int user)
    {
      lock (syncObj)
      {
        foreach (int key in chatters.Keys)
        {
          if (key == user)
          {
            ChatEventHandler
              temp = null;
            chatters.TryGetValue(key,out temp);
            return temp;
          }
        }
      }
      // person not found
      return null;
    }

    /// <summary>
    /// Must be the first call of a session. It closes any unfinished connect record for the user
    /// before opening one for this tab, then registers this session's handler and tab, captures the
    /// callback channel and tells the tab's other users that someone entered. A database error ends
    /// the call before registration, so that client gets no callbacks.
    /// </summary>
    public void Join(UserTabInfo userTab)
    {
      UserTabConnectInfo
        prevConnectInfo = null;

      string
        errStr = InterfaceDb.GetUserTabConnected(userTab.UserID,out prevConnectInfo);

      if (errStr.Length > 0)
      {
        string
          msg = DateTime.Now.ToString() + " Chat service Join error: " + errStr;
        Console.WriteLine(msg);
        WriteLog(msg);
      }
      else
      {
        // log in DB (if do not have not completed previous connect...
        if (prevConnectInfo == null)
        {
          // this is first connection to chat for this user/tab
          errStr = InterfaceDb.UserConnectStart(userTab.UserID,userTab.TabID,DateTime.Now);
          if (errStr.Length > 0)
          {
            string
              msg = DateTime.Now.ToString() + " Chat service Join error: " + errStr;
            Console.WriteLine(msg);
            WriteLog(msg);
            return;
          }
        }
        else
        {
          // user must have restarted collect without completing last connect..

          // complete last one...
          errStr = InterfaceDb.UserConnectEnd(prevConnectInfo.id,DateTime.Now);
          if (errStr.Length > 0)
          {
            string
             msg = DateTime.Now.ToString() + " Chat service Join error: " + errStr;
            Console.WriteLine(msg);
            WriteLog(msg);
            return;
          }

          // log in DB with current tab
          errStr = InterfaceDb.UserConnectStart(userTab.UserID,userTab.TabID,DateTime.Now);
          if (errStr.Length > 0)
          {
            string
              msg = DateTime.Now.ToString() + " Chat service Join error: " + errStr;
            Console.WriteLine(msg);
            WriteLog(msg);
            return;
          }
        }

        bool
          found;

        lock (syncObj)
        {
          // A user already present, for example from an earlier session, has its handler replaced
          // by this session's, so later events reach this client's callback; the stored tab is
          // overwritten as well.
          found = chatters.ContainsKey(userTab.UserID);
          if (!found)
          {
            chatters.Add(userTab.UserID,new ChatEventHandler(MyEventHandler));
            userTabConnected.Add(userTab.UserID,userTab.TabID);
          }
          else
          {
            chatters[userTab.UserID] = new ChatEventHandler(MyEventHandler);
            userTabConnected[userTab.UserID] = userTab.TabID;
          }
        }

        string
          msgt = DateTime.Now.ToString() + " Chat service Join: UserID = " + userTab.UserID.ToString();
        msgt = msgt + ", TabID = " + userTab.TabID.ToString();
        Console.WriteLine(msgt);
        WriteLog(msgt);

        callback = OperationContext.Current.GetCallbackChannel<IChatCallback>();
        joinedUserTab = userTab;

        ChatEventArgs
          connArgs = new ChatEventArgs();
        connArgs.msgType = MessageType.UserEnter;
        connArgs.userTab = userTab;

        // -1 means no single destination: every other user on userTab.TabID receives UserEnter,
        // and the joining user is skipped as the sender.
        BroadcastMessage(connArgs,-1);
      }
    }

    /// <summary>
    /// Moves the user to newTab. The open connect record is ended and a new one started for newTab,
    /// the stored tab changes, and users on newTab are told of the arrival. Only the UserID of the
    /// userTab argument is used; its TabID is not.
    /// </summary>
    public void SwitchTabs(UserTabInfo userTab, int newTab)
    {
      // find last connect

      UserTabConnectInfo
        prevConnectInfo = null;

      string
        errStr = InterfaceDb.GetUserTabConnected(userTab.UserID,out prevConnectInfo);

      if (errStr.Length > 0)
      {
        string
          msg = DateTime.Now.ToString() + " Chat service SwitchTabs error: " + errStr;
        Console.WriteLine(msg);
        WriteLog(msg);
      }
      else
      {
        // log in DB (if do not have not completed previous connect...
        if (prevConnectInfo == null)
        {
          // this is first connection to chat for this user/tab
          errStr = InterfaceDb.UserConnectStart(userTab.UserID,newTab,DateTime.Now);
          if (errStr.Length > 0)
          {
            string
              msg = DateTime.Now.ToString() + " Chat service SwitchTabs error: " + errStr;
            Console.WriteLine(msg);
            WriteLog(msg);
            return;
          }
        }
        else
        {
          // user must have restarted without completing last connect..

          // complete last one...
          errStr = InterfaceDb.UserConnectEnd(prevConnectInfo.id,DateTime.Now);
          if (errStr.Length > 0)
          {
            string
              msg = DateTime.Now.ToString() + " Chat service SwitchTabs error: " + errStr;
            Console.WriteLine(msg);
            WriteLog(msg);
            return;
          }

          // log in DB with new tab
          errStr = InterfaceDb.UserConnectStart(userTab.UserID,newTab,DateTime.Now);
          if (errStr.Length > 0)
          {
            string
              msg = DateTime.Now.ToString() + " Chat service SwitchTabs error: " + errStr;
            Console.WriteLine(msg);
            WriteLog(msg);
            return;
          }
        }

        UserTabInfo
          newUserTab = new UserTabInfo(userTab.UserID,newTab);

        lock (syncObj)
        {
          bool
            found = chatters.ContainsKey(userTab.UserID);
          // A user not yet known gets this session's handler. A known user keeps its existing
          // handler, and only the tab changes.
          if (!found)
          {
            chatters.Add(userTab.UserID,new ChatEventHandler(MyEventHandler));
            userTabConnected.Add(newUserTab.UserID,newUserTab.TabID);
          }
          else
          {
            userTabConnected[newUserTab.UserID] = newUserTab.TabID;
          }
        }

        string
          msgt = DateTime.Now.ToString() + " Chat service SwitchTabs: UserID = " + newUserTab.UserID.ToString();
        msgt = msgt + ", TabID = " + newUserTab.TabID.ToString();
        Console.WriteLine(msgt);
        WriteLog(msgt);

        callback = OperationContext.Current.GetCallbackChannel<IChatCallback>();
        joinedUserTab = newUserTab;

        ChatEventArgs
          connArgs = new ChatEventArgs();
        // The filter in BroadcastMessage matches newTab, so only users on the new tab receive this
        // event.
        connArgs.msgType = MessageType.UserSwitchTab;
        connArgs.userTab = newUserTab;

        BroadcastMessage(connArgs,-1);
      }
    }

    /// <summary>
    /// Drops the message silently when it is null, when the session hasn't joined, or when it
    /// claims another user ID. A session can therefore speak only as the user it joined as.
    /// </summary>
    public void Say(UserConversationInfo msg)
    {
      if (msg == null || joinedUserTab == null || msg.UserID != joinedUserTab.UserID) return;

      // Got a message - prepare and send to the right matching delegate
      ChatEventArgs
        e = new ChatEventArgs();
      e.msgType = MessageType.Receive;
      // Recipients are chosen by the message's own TabID, not by joinedUserTab.
      e.userTab = new UserTabInfo(msg.UserID,msg.TabID);
      e.message = msg;

      string
        str = DateTime.Now.ToString() + " Chat service Say: UserID = " + msg.UserID.ToString();
      str = str + ", TabID = " + msg.TabID.ToString();
      str = str + ", DestID = " + msg.DestinationID.ToString();
      str = str + ", Text = " + msg.text;
      Console.WriteLine(str);
      WriteLog(str);

      try
      {
        // The message is stored first; on a database error it is delivered to no one.
        string
          errStr = InterfaceDb.UserConversation(msg.UserID,msg.TabID,msg.DestinationID,msg.text,DateTime.Now);

        if (errStr.Length > 0)
        {
          string
            err = DateTime.Now.ToString() + " Chat service Say DB error: " + errStr;
          Console.WriteLine(err);
          WriteLog(err);
          return;
        }

        // A positive DestinationID sends only to that user, and only if that user is on the same
        // tab; 0 or less goes to everyone else on the tab. For example, with users 5, 7 and 9 on
        // tab 2, when 5 sends to 7 only 7's callback is called.
        if (msg.DestinationID > 0)
        {
          BroadcastMessage(e,msg.DestinationID);
        }
        else
        {
          BroadcastMessage(e,-1);
        }

      }
      catch (Exception ex)
      {
        string
          msgt = DateTime.Now.ToString() + " Chat service Say error: " + ex.Message;
        Console.WriteLine(msgt);
        WriteLog(msgt);
      }
    }

    /// <summary>
    /// Removes the user from both dictionaries, ends the connect record for this user and tab, and
    /// tells the rest of the tab. Requests for a user other than the one this session joined as are
    /// ignored.
    /// </summary>
    public void Leave(UserTabInfo userTab)
    {
      if (userTab == null || joinedUserTab == null || userTab.UserID != joinedUserTab.UserID)
        return;

      try
      {
        ChatEventHandler
          person = getPersonHandler(userTab.UserID);

        lock (syncObj)
        {
          foreach (int key in chatters.Keys)
          {
            if (key == userTab.UserID)
            {
              chatters.Remove(key);
              userTabConnected.Remove(userTab.UserID);
              break;
            }
          }

          // If the database reports an error, the method returns before the UserLeave broadcast,
          // even though the user has already been removed from chatters.
          string
            errStr = InterfaceDb.UserConnectEnd(userTab.UserID,userTab.TabID,DateTime.Now);
          if (errStr.Length > 0)
          {
            string
              msgt = DateTime.Now.ToString() + " Chat service Leave (UserConnectEnd) error: " + errStr;
            Console.WriteLine(msgt);
            WriteLog(msgt);
            return;
          }
        }

        string
          msg = DateTime.Now.ToString() + " Chat service Leave: UserID = " + userTab.UserID.ToString();
        msg = msg + ", TabID = " + userTab.TabID.ToString();
        Console.WriteLine(msg);
        WriteLog(msg);

        // Notify everyone
        ChatEventArgs
          e = new ChatEventArgs();
        e.msgType = MessageType.UserLeave;
        e.userTab = userTab;
        // The leaving user is already out of chatters, so only the others on its tab receive
        // UserLeave.
        BroadcastMessage(e,-1);
      }
      catch (Exception ex)
      {
        string
          msgt = DateTime.Now.ToString() + " Chat service Leave error: " + ex.Message;
        Console.WriteLine(msgt);
        WriteLog(msgt);
      }
    }

    // handles callback
    private void MyEventHandler(object sender,ChatEventArgs e)
    {
      // Runs on whichever thread broadcast the event, but calls the callback of the session that
      // registered this handler. If the call to the client throws, that session's user is removed
      // through Leave, which also notifies the rest of its tab.
      try
      {
        switch (e.msgType)
        {
          case MessageType.Receive:
            callback.Receive(e.userTab,e.message);
            break;
          case MessageType.UserEnter:
            callback.UserEnter(e.userTab);
            break;
          case MessageType.UserLeave:
            callback.UserLeave(e.userTab);
            break;
          case MessageType.UserSwitchTab:
            callback.UserEnter(e.userTab);
            break;
        }
      }
      catch
      {
        Leave(joinedUserTab);
      }
    }

    // Sends a message to all current chatters
    private void BroadcastMessage(ChatEventArgs e, int DestinationID)
    {
      // With no users registered, nothing is delivered and only a failure line is logged.
      if (chatters.Count > 0)
      {
        IEnumerator
          ie;
        lock (syncObj)
        {
          // Handlers are copied under the lock and called outside it. A Join or Leave during
          // delivery, including one caused by a failing callback in MyEventHandler, therefore
          // can't change the collection being walked.
          ie = new Dictionary<int,ChatEventHandler>(chatters).GetEnumerator();
        }

        while (ie.MoveNext())
        {
          KeyValuePair<int,ChatEventHandler>
            cur = (KeyValuePair<int,ChatEventHandler>) ie.Current;

          // Skips the sender and anyone whose current tab differs from the event's tab.
          if (cur.Key != e.userTab.UserID && GetTab(cur.Key) == e.userTab.TabID)
          {
            // A DestinationID below 1 delivers to every remaining user; otherwise only the
            // matching user ID receives the event.
            if (DestinationID < 1)
            {
              string
                msg = DateTime.Now.ToString() + " Chat service Broadcast: UserID = " + e.userTab.UserID.ToString();
              msg = msg + ", TabID = " + e.userTab.TabID.ToString();
              msg = msg + ", to = " + cur.Key.ToString();
              // Enter, leave and switch events carry no message, so the text is added only when
              // one exists.
              if (e.message != null)
                msg = msg + ", Text = " + e.message.text.ToString();
              Console.WriteLine(msg);
              WriteLog(msg);
              cur.Value(this, e);
            }
            else
            {
              if (DestinationID == cur.Key)
              {
                string
                  msg = DateTime.Now.ToString() + " Chat service Broadcast: UserID = " + e.userTab.UserID.ToString();
                msg = msg + ", TabID = " + e.userTab.TabID.ToString();
                msg = msg + ", to = " + cur.Key.ToString();
                if (e.message != null)
                  msg = msg + ", Text = " + e.message.text.ToString();
                Console.WriteLine(msg);
                WriteLog(msg);
                cur.Value(this,e);
              }
            }
          }
        }
      }
      else
      {
        string
          msgt = DateTime.Now.ToString() + " Chat service Broadcast: UserID = " + e.userTab.UserID.ToString();
        msgt = msgt + ", TabID = " + e.userTab.TabID.ToString();
        if (e.message != null)
          msgt = msgt + ", DestinationID = " + e.message.DestinationID.ToString();
        msgt = msgt + ", Failed to Broadcast";
        Console.WriteLine(msgt);
        WriteLog(msgt);
      }
    }

    /// <summary>
    /// An unknown user yields 0, because TryGetValue sets the out value to its default when the key
    /// is missing.
    /// </summary>
    private int GetTab(int userID)
    {
      int
        tab = -1;

      lock (syncObj)
      {
        userTabConnected.TryGetValue(userID,out tab);
      }

      return tab;
    }
  }
}

/*
 * Carries one chat event's kind, its user and tab, and an optional message to handlers.
 */
using System;
using DraneTor;

namespace WeldaVik
{
  public class ChatEventArgs : EventArgs
  {
    public MessageType
      msgType;
    public UserTabInfo
      userTab;
    public UserConversationInfo
      message;
  }
}

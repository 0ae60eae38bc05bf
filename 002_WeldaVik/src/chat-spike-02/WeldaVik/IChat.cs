/*
 * Defines the session-based duplex contract that clients call, with IChatCallback as the channel
 * back to them. Join is the only initiating operation, so each session must begin with Join. Every
 * operation is one-way, so clients learn outcomes only through callbacks.
 */
using System.ServiceModel;

namespace WeldaVik
{
  [ServiceContract(
      CallbackContract = typeof(IChatCallback),
      SessionMode = SessionMode.Required)]  
  
  interface IChat
  {
    [OperationContract(IsOneWay = true, IsInitiating = false, IsTerminating = false)]
    void Say(DraneTor.UserConversationInfo msg);

    [OperationContract(IsOneWay = true, IsInitiating = true, IsTerminating = false)]
    void Join(DraneTor.UserTabInfo userTab);

    [OperationContract(IsOneWay = true, IsInitiating = false, IsTerminating = false)]
    void SwitchTabs(DraneTor.UserTabInfo userTab, int newTab);

    [OperationContract(IsOneWay = true, IsInitiating = false, IsTerminating = false)]
    void Leave(DraneTor.UserTabInfo userTab);
  }
}
